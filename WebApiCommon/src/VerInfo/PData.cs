/*
 * Plain data holder of three string properties, with no logic.
 */
namespace WebApiCommon.VerInfo
{
    public class PData
    {
        public string P { get; set; }
        public string O { get; set; }
        public string H { get; set; }
    }
}
