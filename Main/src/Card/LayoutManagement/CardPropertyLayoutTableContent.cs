namespace Main.Card.LayoutManagement
{
    /// <summary>伝票レイアウトの設定値 Tables</summary>
    public class CardPropertyLayoutTableContent
    {
        /// <summary>テーブル ID</summary>
        public int Table { get; set; }

        /// <summary>伝票レイアウト情報</summary>
        public CardPropertyLayoutContent[] Cards { get; set; }

        /// <summary>表示順</summary>
        public int[] LayoutOrder { get; set; }
    }
}
