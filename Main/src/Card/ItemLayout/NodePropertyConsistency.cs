/*
 * Walks a card view tree depth first and corrects item settings that contradict each other,
 * recording a message for each correction. Run starts the recursive RunInternal, which acts only
 * on item nodes through RunItem. The messages build up in a list kept on the instance and never
 * cleared, so a second Run on the same instance also returns the earlier messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Main.Card.Item;

namespace Main.Card.ItemLayout
{
    /// <summary>
    /// カードビューの矛盾している設定を補正する。
    /// </summary>
    class NodePropertyConsistency
    {
        /// <summary>
        /// 補正を実行する。
        /// </summary>
        /// <param name="rootViewNode">ルートビューノード</param>
        /// <returns>エラーリスト</returns>
        public string[] Run(CardViewNode rootViewNode)
        {
            RunInternal(rootViewNode);
            // Duplicates are removed because the same message is added once per corrected item, so
            // three corrected items still give one entry.
            return _errorList.Distinct().ToArray();
        }

        /// <summary>
        /// 補正を実行する。
        /// </summary>
        /// <param name="viewNode">ビューノード</param>
        private void RunInternal(CardViewNode viewNode)
        {
            switch (viewNode.NodeType)
            {
                case NodeType.Item:
                    RunItem(viewNode);
                    break;

                case NodeType.DbCommon:
                case NodeType.Root:
                case NodeType.Group:
                    break;

                default:
                    // Any node type not listed above throws, so a new node type must be added here
                    // before a tree holding it can be checked.
                    throw new ArgumentOutOfRangeException();
            }

            var children = viewNode.Children;
            // A node with a null child list ends the recursion on that branch.
            if (children == null)
                return;
            foreach (var n in children)
            {
                RunInternal(n);
            }
        }
        /// <summary>
        /// カードビューの矛盾している設定を補正する（項目専用）
        /// </summary>
        /// <param name="viewNode">項目ノード</param>
        private void RunItem(CardViewNode viewNode)
        {
            //配置列数が「自動」なら、項目毎の余白設定はクリアする。設定のUI部分でチェックや注意書きをするのため、ここで補正するのは後方互換のため。
            var gapMargin = viewNode.CardItem?.GetProperty<IItemGapMarginProperty>();
            // The correction applies only when the item exposes the gap margin property and a
            // margin is set; items without the property or with a null margin are left as they are
            // and add no message.
            if (gapMargin is {ItemGapMargin: not null} && viewNode.IsColumnCountAuto)
            {
                gapMargin.ItemGapMargin = null;
                _errorList.Add("配置列数が「自動」のため、項目毎の余白設定はクリアされました。");
            }
        }

        /// <summary>
        /// エラーリスト
        /// </summary>
        private readonly List<string> _errorList = new();
    }
}
