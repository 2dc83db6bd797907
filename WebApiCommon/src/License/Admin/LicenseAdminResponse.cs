/*
 * Response carrying the verification result for a license admin request.
 */
namespace WebApiCommon.License.Admin
{
    public class LicenseAdminResponse : WebApiResponse
    {
        public WebApiVerification.Response Verification { get; set; }
    }

}
