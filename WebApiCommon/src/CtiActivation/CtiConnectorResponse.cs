/*
 * Response returning one activation record, with its reseller details, trial flag and developing
 * hours.
 */
namespace WebApiCommon.CtiActivation
{
    public class CtiConnectorResponse : WebApiResponse
    {
        public CtiActivationInfo ActivationInfo { get; set; }
    }
}
