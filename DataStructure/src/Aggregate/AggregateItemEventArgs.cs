using System;

namespace DataStructure.Aggregate
{
    /// <summary>
    /// 集計項目追加イベントの引数
    /// </summary>
    public class AggregateItemEventArgs : EventArgs
    {
        /// <summary>
        /// 集計項目
        /// </summary>
        public AggregateItem Item { get; }

        /// <summary>
        /// 項目を置き換える場合はtrue
        /// </summary>
        public bool IsReplace { get; }

        /// <summary>
        /// 集計項目追加イベントの引数クラスのコンストラクタ
        /// </summary>
        /// <param name="item">集計項目</param>
        /// <param name="isReplace">項目を置き換える場合はtrue</param>
        public AggregateItemEventArgs(AggregateItem item, bool isReplace = false)
        {
            // Item is null for the single batch notification raised when a BeginAdd scope ends.
            Item = item;
            IsReplace = isReplace;
        }
    }
}
