/*
 * Holds a single resident flag for the CTI connector.
 */
namespace Main.CtiConnector
{
    public class CtiConnectorContent
    {
        public bool IsResident { get; set; }

        public CtiConnectorContent()
        {
        }
    }
}
