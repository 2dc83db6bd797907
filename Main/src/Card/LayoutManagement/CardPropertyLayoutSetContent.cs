namespace Main.Card.LayoutManagement
{
    /// <summary>伝票レイアウトの設定値</summary>
    public class CardPropertyLayoutSetContent
    {
        /// <summary>DefaultProperty</summary>
        public Item.DbDefaultPropertyContent DefaultProperty { get; set; }

        /// <summary>伝票レイアウトの設定値 Tables</summary>
        public CardPropertyLayoutTableContent[] Tables { get; set; }
    }
}
