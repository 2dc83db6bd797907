/*
 * Request carrying two code strings and the list of activation records, whose helpers read that
 * list to find the reseller behind the product and to test for a trial from a given reseller.
 */
using System.Linq;

namespace WebApiCommon.CtiActivation
{
    public class CtiConnectorRequest : WebApiRequest
    {
        //Work向け継続利用キー
        public string Code { get; set; }

        //Platform向け新規作成キー
        public string CodeOrg { get; set; }

        public CtiActivationInfo[] AllInfos { get; set; }

        /// <summary>
        /// Only the last entry decides: a null or empty list, or a last entry that is a trial or in
        /// developing mode, gives CtiResellerId.Empty.
        /// </summary>
        public static CtiResellerId GetProductResellerId(CtiActivationInfo[] infos)
        {
            CtiActivationInfo last = infos?.LastOrDefault();
            if (last == null) { return CtiResellerId.Empty; }

            if (last.IsTrial || last.IsDevelopingMode) { return CtiResellerId.Empty; }

            return last.ResellerInfo.ResellerId;
        }

        public CtiResellerId GetProductResellerId() => GetProductResellerId(this.AllInfos);

        public bool HasTrial(CtiResellerId resellerId)
        {
            CtiActivationInfo[] infos = this.AllInfos;
            if (infos == null) { return false; }

            return infos.Any(info => (info.IsTrial && info.ResellerInfo.ResellerId == resellerId));
        }
    }
}
