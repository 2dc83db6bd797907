/*
 * A WebApiRequest carrying credentials and descriptions of contract DLLs.
 */
namespace WebApiCommon.Contract
{
    public class ContractStartRequest : WebApiRequest
    {
        public WebCredentials Credentials { get; set; }
        public ContractDllInfo[] DllInfos { get; set; }
    }
}
