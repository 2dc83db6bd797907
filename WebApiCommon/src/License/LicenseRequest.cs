/*
 * Request body that adds only the target license id to the common WebApiRequest fields.
 */
namespace WebApiCommon.License
{
    public class LicenseRequest : WebApiRequest
    {
        /// <summary>
        /// 対象のライセンスID。
        /// </summary>
        public LicenseId License { get; set; }
    }
}
