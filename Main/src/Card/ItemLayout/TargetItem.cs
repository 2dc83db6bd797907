/*
 * Wraps the card element that a layout operation acts on, together with its view node, whether its
 * editor control rather than the element itself is meant, and optional grid header block info. The
 * static factories build instances from a view node, from layout location info or from an item
 * group, and the private constructors fill the properties. When only an element is known,
 * FindViewNode searches the tree from the root to recover its node. IsWhole and IsGroup come from
 * the node type, so both are false when no node was found.
 */
using System.Linq;
using Main.Card.Item;
using Main.Card.Item.Layouter;

// ReSharper disable InconsistentNaming

namespace Main.Card.ItemLayout
{
    /// <summary>
    /// 処理対象項目
    /// </summary>
    class TargetItem
    {
        /// <summary>
        /// カード要素
        /// </summary>
        public ICardElement CardElement { get; }

        /// <summary>
        /// カード項目
        /// カード要素がカード項目でない場合はnull（ヘッダーやディバイダー）
        /// </summary>
        public ICardItem? CardItem => CardElement as ICardItem;

        /// <summary>
        /// エディタ要素かどうか
        /// </summary>
        public bool IsEditorElement { get; }

        /// <summary>
        /// エディタ要素
        /// （IsEditorElement が false の場合はnull）
        /// （設定ウィンドウが閉じてしまうので、スライダーやテキストボックス等にフォーカスが移る方法でプロパティを設定できない）
        /// </summary>
        public System.Windows.Controls.Control? EditorElement => IsEditorElement ? CardItem?.EditorElement : null;

        /// <summary>
        /// グリッドヘッダーブロック情報（メインのレイアウター以外ではnull）
        /// </summary>
        public GridHeaderBlockInfo? GridHeaderBlock { get; }

        /// <summary>
        /// カード全体が選択されているかどうか
        /// </summary>
        public bool IsWhole => ViewNode?.NodeType == NodeType.Root;

        /// <summary>
        /// グループが選択されているかどうか
        /// </summary>
        public bool IsGroup => ViewNode?.NodeType == NodeType.Group;

        /// <summary>
        /// ビューノード
        /// </summary>
        public CardViewNode? ViewNode { get;  }

        /// <summary>
        /// 対象項目を取得する（ヘッダー/ディバイダー対応）
        /// </summary>
        /// <param name="viewNode">カードビューノード</param>
        /// <param name="gridHeaderBlock">グリッドヘッダーブロック情報</param>
        /// <returns>対象項目（カードビューノードがnullならnull）</returns>
        public static TargetItem? GetTargetItem(CardViewNode? viewNode, GridHeaderBlockInfo? gridHeaderBlock = null)
        {
            // A null node gives null rather than an instance, so callers must handle a missing
            // target.
            if (viewNode is null)
                return null;
            return new TargetItem(viewNode, gridHeaderBlock);
        }

        /// <summary>
        /// 対象項目を取得する（ヘッダー/ディバイダー対応）
        /// </summary>
        /// <param name="viewNode">カードビューノード</param>
        /// <param name="isEditorElement">エディタ要素か</param>
        /// <returns>対象項目（カードビューノードがnullならnull）</returns>
        public static TargetItem? GetTargetItem(CardViewNode? viewNode, bool isEditorElement)
        {
            if (viewNode is null)
                return null;
            return new TargetItem(viewNode, isEditorElement);
        }

        /// <summary>
        /// 対象項目を取得する
        /// </summary>
        /// <param name="info">項目レイアウト情報</param>
        /// <param name="rootViewNode">ルートビューノード</param>
        /// <returns>対象項目</returns>
        public static TargetItem? GetTargetItem(ItemLocationInfo? info, CardViewNode rootViewNode)
        {
            // Without location info nothing is targeted and null is returned.
            if (info is null)
                return null;
            // Location info with no card element is treated as the whole card: the target becomes
            // the root node with no grid header block.
            if (info.CardElement is null)
                return new TargetItem(rootViewNode, (GridHeaderBlockInfo?)null);
            // Editor mode is inferred from whether the location info carries an editor element,
            // and the matching view node is looked up from the root.
            return new TargetItem(info.CardElement!, info.EditorElement is not null, rootViewNode);
        }

        /// <summary>
        /// 対象項目またはルートビューノードを取得する。
        /// 選択した項目を含むグループがあればそのグループ、なければルートビューノード。
        /// </summary>
        /// <param name="itemGroup">項目グループ</param>
        /// <param name="rootViewNode">ルートビューノード</param>
        /// <returns>対象項目</returns>
        public static TargetItem FindTargetItemOrRoot(CardItemGroup? itemGroup, CardViewNode rootViewNode)
        {
            // The group's node is searched from the root. If the group is null or is not in the
            // tree, the root is targeted instead, so this factory always returns an instance.
            if (itemGroup is not null && FindViewNode(itemGroup, rootViewNode) is { } viewNode)
                return new TargetItem(viewNode, (GridHeaderBlockInfo?)null);
            return new TargetItem(rootViewNode, (GridHeaderBlockInfo?)null);
        }
        
        /// <summary>
        /// 対象項目を生成する
        /// </summary>
        /// <param name="viewNode">カードビューノード</param>
        /// <param name="gridHeaderBlock">グリッドヘッダーブロック情報</param>
        private TargetItem(CardViewNode viewNode, GridHeaderBlockInfo? gridHeaderBlock)
        {
            ViewNode = viewNode;
            CardElement = viewNode.CardElement!;
            IsEditorElement = false;
            // Only this constructor can set a grid header block; the other two leave it null.
            GridHeaderBlock = gridHeaderBlock;
        }
        /// <summary>
        /// 対象項目を生成する（ヘッダー/ディバイダーも扱う）
        /// </summary>
        /// <param name="viewNode">カードビューノード</param>
        /// <param name="isEditorElement">エディタ要素か</param>
        private TargetItem(CardViewNode viewNode, bool isEditorElement)
        {
            ViewNode = viewNode;
            CardElement = viewNode.CardElement!;
            IsEditorElement = isEditorElement;
            GridHeaderBlock = null;
        }
        /// <summary>
        /// 対象項目を生成する（項目のみ）
        /// </summary>
        /// <param name="cardElement">カード要素</param>
        /// <param name="isEditorElement">エディタ要素か</param>
        /// <param name="rootViewNode">ルートのカードビューノード</param>
        private TargetItem(ICardElement cardElement, bool isEditorElement, CardViewNode rootViewNode)
        {
            // ViewNode stays null when the element is not found under the root, and IsWhole and
            // IsGroup then report false.
            ViewNode = FindViewNode(cardElement, rootViewNode);
            CardElement = cardElement;
            IsEditorElement = isEditorElement;
        }

        /// <summary>
        /// カードビューノードを検索する
        /// </summary>
        /// <param name="cardElement">カード要素</param>
        /// <param name="viewNode">検索対象のビューノード</param>
        /// <returns>ビューノード（見つからない場合はnull）</returns>
        private static CardViewNode? FindViewNode(ICardElement cardElement, CardViewNode viewNode)
        {
            //再帰、横方向も入れ子もあるのでCardViewNodeの移動先ではなく再帰。
            if (cardElement == viewNode.CardElement)
                return viewNode;
            // A node matches when its element is the same object, since == on interface types
            // compares references.
            var children = viewNode.Children;
            // Children are searched in order and the first non-null result wins. Because Select is
            // lazy, the search stops at the first matching branch. For example, if the element
            // sits under the second child, the first child's subtree is searched in full and gives
            // null, and then the second child's subtree gives the match. A null child list gives
            // null.
            return children?.Select(child => FindViewNode(cardElement, child))
                .FirstOrDefault(target => target is not null);
        }
    }
}
