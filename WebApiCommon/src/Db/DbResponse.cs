/*
 * Base for db responses, adding session validity, error detail, fatal, deleted and restoration
 * flags and an option object to WebApiResponse. SetError fills the user message and detail
 * together, and GetFreeSpaceLimitOver builds an option with the free space flag set.
 */
namespace WebApiCommon.Db
{
    public class DbResponse : WebApiResponse
    {
        /// <summary>
        /// AgeCheck時にクライアント側が送付したSessionがサーバに登録されていたかどうか
        /// ユーザーは共有SPACE、クライアントには保存されているSessionが、サーバ上では削除されている現象が発生することがあり、
        /// サーバが再起動した場合でも削除されます。
        /// IsValidSession=false の場合、ユーザーの再ログインを要求するように動作する必要があります。
        /// </summary>
        public bool IsValidSession { get; set; }

        public string ErrorDetail { get; set; }

        public bool IsFatal { get; set; }

        public bool IsDbDeleted { get; set; }

        public bool IsRestoration { get; set; }

        public DbResponseOption Option { get; set; }

        public void SetError(string userMessage, string detail)
        {
            // Error is the inherited field; both are overwritten, so a null detail clears an
            // earlier one.
            Error = userMessage;
            ErrorDetail = detail;
        }
    }

    public class DbResponseOption
    {
        /// <summary>
        /// 他ユーザーが作成したDbのファイル容量が
        /// このClientが使用しているライセンスを持つ端末のユーザーが
        /// 共有スペースに格納できるデータ総量の上限を超えているかどうか
        ///
        /// {
        ///     SrLicensePlanInfo.BasePlanInfo?.Package!.TotalMinDataCapacityKB
        ///  +  SrLicensePlanInfo.ChildPlanInfos.Length *
        ///     SrLicensePlanInfo.ChildPlanInfos[0]?.Package!.TotalMinDataCapacityKB /
        ///     ChildLicensePlanLimit}
        /// </summary>
        public bool IsFreeSpaceLimitOver { get; set; }

        public static DbResponseOption GetFreeSpaceLimitOver()
        {
            return new DbResponseOption
            {
                IsFreeSpaceLimitOver = true
            };
        }
    }
}
