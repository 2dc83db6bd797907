/*
 * Response carrying an array of code strings and the reseller's details.
 */
namespace WebApiCommon.CtiActivation
{
    public class CtiAdminResponse : WebApiResponse
    {
        public string[] Codes { get; set; }

        public CtiResellerInfo ResellerInfo { get; set; } //encript
    }
}
