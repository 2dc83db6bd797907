namespace Main.Card.LayoutManagement
{
    /// <summary>Content Data for CardLayout</summary>
    public class CardPropertyLayoutContent
    {
        /// <summary>名前</summary>
        public string Name { get; set; }

        /// <summary>メモ</summary>
        public string Memo { get; set; }

        /// <summary>共通項目別表記定義</summary>
        public Item.CardCommonPropertyContent CardCommon { get; set; }

        /// <summary>明細欄関連の設定</summary>
        public Item.CardRootRecordDetailContent Detail { get; set; }

        /// <summary>画面関連の設定</summary>
        public CardLayoutSharedContent Layout { get; set; }

        /// <summary>動作設定</summary>
        public CardBehaviorSettingContent Setting { get; set; }
    }
}
