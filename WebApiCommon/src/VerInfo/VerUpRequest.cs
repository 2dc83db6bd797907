/*
 * Web API request that carries a PackageInfo.
 */
namespace WebApiCommon.VerInfo
{
    public class VerUpRequest : WebApiRequest
    {
        public PackageInfo PackageInfo { get; set; }
    }
}
