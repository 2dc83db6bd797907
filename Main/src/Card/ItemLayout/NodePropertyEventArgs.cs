using System;

namespace Main.Card.ItemLayout
{
    /// <summary>
    /// ノードの（レイアウトに影響しうる）プロパティ変更イベント引数
    /// </summary>
    public class NodePropertyEventArgs : EventArgs
    {
        /// <summary>
        /// レイアウトが必要かどうか
        /// </summary>
        public bool ShouldLayout { get; }

        /// <summary>
        /// ノードの（レイアウトに影響しうる）プロパティ変更イベント引数の新しいインスタンスを生成する。
        /// </summary>
        /// <param name="shouldLayout">レイアウトが必要かどうか</param>
        public NodePropertyEventArgs(bool shouldLayout)
        {
            // A false value means the property change needs no new layout pass.
            ShouldLayout = shouldLayout;
        }
    }
}
