/*
 * Holds one card item's layout settings, clamping them into fixed ranges whenever they are set.
 * The field supplies the defaults: long text spans the whole width and five rows, and multi-value
 * non-link fields take three rows. The field also decides whether the row span may vary.
 * GetContent round-trips the settings, but IsRowSpanVariable is not stored and is recomputed from
 * the field each time.
 */
using System;
using DataStructure;
using UiSupporting.UserControls;

namespace Main.Card.Item
{
    /// <summary>
    /// カード項目を編集するプロパティ情報を内包します．
    /// </summary>
    internal class CardItemProperty : ICardItemInheritedProperties, ILayoutProperty, ILabelNameProperty
    {
        public Location LogicalLocation { get; set; }

        /// <summary>項目の横幅を 1 ～ 99 の範囲で指定します．自由な大きさが認められない場合は -1 を指定してください．</summary>
        private int _columnSpan;

        public int ColumnSpan
        {
            get => _columnSpan;
            set => _columnSpan = AdjustColumnSpan(value);
        }

        public const int ColumnSpanMin = 1;
        public const int ColumnSpanMax = 99;
        public const int ColumnSpanWhole = -1;

        /// <summary>
        /// Always true for this type.
        /// </summary>
        public bool IsColumnSpanVariable => true;

        /// <summary>項目の高さを 1 ～ 99 の範囲で指定します．</summary>
        private int _rowSpan;

        public int RowSpan
        {
            get => _rowSpan;
            set => _rowSpan = AdjustRowSpan(value);
        }

        public const int RowSpanMin = 1;
        public const int RowSpanMax = 99;

        /// <summary>
        /// Fixed in the constructor from the field's type.
        /// </summary>
        public bool IsRowSpanVariable { get; }

        public const double EditorWidthMin = 1;
        public const double EditorWidthMax = 9999;

        /// <summary>エディタの内容物欄の行数を取得します．</summary>
        private int? _editorLineCount;

        public int? EditorLineCount
        {
            get => _editorLineCount;
            set => _editorLineCount = AdjustEditorLineCount(value);
        }

        public const int EditorLineCountMin = 1;
        public const int EditorLineCountMax = 999;

        /// <summary>項目の配置配慮を取得します．</summary>
        public ItemPlacementCondition PlacementCondition { get; set; }

        public string LabelName { get; set; }
        public ItemHorizontalAlignment? LabelHorizontalAlignment { get; set; }
        public CardElementMargin ItemGapMargin { get; set; }

        public CardItemProperty(IField field, CardItemPropertyContent content)
        {
            LogicalLocation = Location.GetInstance(content?.LogicalLocation);
            // Null content falls back to the field default. Stored content goes through the
            // setter's clamp instead, so a stored 0 becomes 1.
            ColumnSpan = content?.ColumnSpan ?? GetDefaultColumnSpan(field);
            RowSpan = content?.RowSpan ?? GetDefaultRowSpan(field);
            IsRowSpanVariable = IsHeightVariable(field);

            EditorLineCount = content?.EditorLineCount;
            PlacementCondition = content?.PlacementCondition ?? ItemPlacementCondition.None;

            LabelName = content?.LabelName;
            LabelHorizontalAlignment = content?.LabelHorizontalAlignment;
            ItemGapMargin = content?.ItemGapMargin;
        }

        public CardItemPropertyContent GetContent() => new CardItemPropertyContent
        {
            LogicalLocation = LogicalLocation?.GetContent(),
            ColumnSpan = ColumnSpan,
            RowSpan = RowSpan,

            EditorLineCount = EditorLineCount,
            PlacementCondition = PlacementCondition,
            LabelName = LabelName,
            LabelHorizontalAlignment = LabelHorizontalAlignment,
            ItemGapMargin = ItemGapMargin
        };

        // 静的

        public static int AdjustColumnSpan(int span)
        {
            // 横幅自由指定を解く場合
            if (span < 0) return ColumnSpanWhole;
            // Example: a negative span gives -1 (whole width), 0 gives 1, and 150 gives 99.
            span = Math.Max(span, 1);
            return Math.Min(span, ColumnSpanMax);
        }

        public static int AdjustRowSpan(int span)
        {
            span = Math.Max(span, 1);
            // Unlike columns there is no whole value here, so -3 gives 1 and 200 gives 99.
            return Math.Min(span, RowSpanMax);
        }

        public static int GetDefaultColumnSpan(IField field)
        {
            return field.GetActualDataType() == DataType.LongText ? ColumnSpanWhole : ColumnSpanMin;
        }

        public static int GetDefaultRowSpan(IField field)
        {
            if (field.GetActualDataType() == DataType.LongText)
                return 5;
            // Multi-value fields that are not links get three rows.
            if (field.IsMultiValue && !field.IsLink(true)) // 自動リンクに行スペースは不要です．
                return 3;
            return RowSpanMin;
        }

        private static bool IsHeightVariable(IField field)
        {
            // マルチID も含んでいるため上と同じ仕分けです．
            if (field.GetActualDataType() == DataType.LongText)
                return true;
            if (field.IsMultiValue && !field.IsLink(true)) // 自動リンクに行スペースは不要です． 
                return true;

            return false;
        }

        /// <summary>
        /// Only long text without an explicit line count grows with its content.
        /// </summary>
        public bool IsHeightExpandable(IField field)
        {
            if (field.GetActualDataType() == DataType.LongText)
            {
                // 文章リンクやテキストエリア型は行数に応じて縦幅が増える．指定してあったら，そのまま．
                if (EditorLineCount == null) return true;
            }
            
            return false;
        }

        /// <summary>エディタ取扱いの幅の値が適正な範囲内にあることを確認して返します．</summary>
        public static double AdjustEditorWidth(double width)
        {
            // NaN passes through unchanged; any other value is clamped to 1..9999, so 0 gives 1.
            if (double.IsNaN(width)) return double.NaN;

            width = Math.Max(width, EditorWidthMin);
            return Math.Min(width, EditorWidthMax);
        }

        private static int? AdjustEditorLineCount(int? count)
        {
            // Null stays null; otherwise the count is clamped, so 0 gives 1 and 1500 gives 999.
            if (count == null) return null;
            return Math.Min(Math.Max(count.Value, EditorLineCountMin), EditorLineCountMax);
        }
    }
}
