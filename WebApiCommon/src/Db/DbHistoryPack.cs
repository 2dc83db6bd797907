/*
 * History listing for a client, holding limits, the lowest visible ages, a refresh flag and items
 * whose details sit as blobs under ItemContainerUri.
 */
namespace WebApiCommon.Db
{
    public class DbHistoryPack
    {
        public const int NotAvailable = -1;

        //プラン 1:履歴参照機能がOFFのプランの場合
        //プラン 2:閲覧可能な履歴がない場合
        public DbHistoryMaxInfo MaxInfo { get; set; }

        //このClientが参照可能な最小世代
        //他の端末が履歴を削除した場合は引き上げられる可能性がある
        //履歴参照を替えるとき、この世代以降でリトライして上限を再取得する場合に使用する
        public DbAgesContent VisibleMinAges { get; set; }

        public bool ShouldRefresh { get; set; }

        public Item[] Items { get; set; }

        //個別の履歴を取得するURL
        public string ItemContainerUri { get; set; }

        public class Item
        {
            public string Content { get; set; }

            public string DetailBlobName { get; set; }
        }

        /// <summary>
        /// A null MaxInfo, in the cases noted above it, means no history can be shown.
        /// </summary>
        public bool IsHistoryAvailable => (this.MaxInfo != null);
    }
}
