/*
 * Carries column count calculator settings as exported layout information. It has a single
 * settable property.
 */
namespace Main.Card.Item.Layouter
{
    /// <summary>
    /// SingleColumnLayout 等から、外部へのエクスポートレイアウト情報として使用されます。
    /// 各プロパティに値が含まれているなら、編集画面設定、とみなされるので、注意が必要。
    /// </summary>
    public class CardItemLayouterContent
    {
        public ColumnCountCalculatorContent Calculator { get; set; }
    }
}
