/*
 * Carries a reseller id, a count, a trial flag and the reseller's details in one request,
 * extending WebApiRequest.
 */
namespace WebApiCommon.CtiActivation
{
    public class CtiAdminRequest : WebApiRequest
    {
        public CtiResellerId ResellerId { get; set; }

        public int Count { get; set; }

        public bool IsTrial { get; set; }

        //リセラー情報はEncriptして送信する
        //情報更新時のみ通信も発生するので暗号処理にかかる時間は短くてすむ
        public CtiResellerInfo ResellerInfo { get; set; }
    }
}
