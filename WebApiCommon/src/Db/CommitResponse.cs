/*
 * Commit result holding the server age that decides whether others are notified, the new age, ids
 * of added items and the committer; the log type drops the added ids. An error is marked by
 * setting NewAge to -1 along with the message, and Fail builds such a response in one call.
 */
namespace WebApiCommon.Db
{
    public class CommitResponseLog : DbResponse
    {
        //渡ったcommittedDbInfoContentの更新情報を、他に通知するかの判定結果
        //どのRecordが更新されたか等の情報は、Logとしてサーバーに残すだけで
        //返信しない
        public long UpdatedServerAge { get; set; }

        //渡ったcommittedDbInfoContentを適用して生成された、
        //更新された、Db、Revisionの世代情報
        //commit処理が失敗したとき、-1を設定する
        public long NewAge { get; set; }

        public CommitterContent Committer { get; set; }
    }

    public class CommitResponse : DbResponse, ILogInstanceGettable
    {
        //渡ったcommittedDbInfoContentの更新情報を、
        //2台目以降の操作クライアントに通知するかの判定結果
        //どのRecordが更新されたか等の情報は、Logとしてサーバーに残すだけで
        //返信しない
        public long UpdatedServerAge { get; set; }

        //渡ったcommittedDbInfoContentを適用して生成された、
        //更新された、Db、Revisionの世代情報
        //commit処理が失敗したとき、-1を設定する
        public long NewAge { get; set; }

        public AddedIdContent AddedId { get; set; }

        public CommitterContent Committer { get; set; }

        /// <summary>
        /// Only a positive UpdatedServerAge means an update; 0 and -1 both mean none.
        /// </summary>
        public bool ShouldUpdate => (this.UpdatedServerAge > 0);

        public void SetCommitError(string error, string errorDetail = null)
        {
            this.NewAge = -1;
            this.Error = error;
            this.ErrorDetail = errorDetail;
        }

        public static CommitResponse Fail(string msg)
        {
            var res = new CommitResponse();
            // ErrorDetail stays null here.
            res.SetCommitError(msg);
            return res;
        }

        public WebApiResponse GetLogInstance() =>
            this.GetLogInstance<CommitResponseLog>();
    }
}
