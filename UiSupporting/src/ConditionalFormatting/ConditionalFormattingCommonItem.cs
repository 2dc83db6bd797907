/*
 * Pairs one built-in cell condition type, such as deleted records or calculation errors, with an
 * enabled flag and a CellFormat. Create and GetContent move these three values to and from the
 * stored content form, and the text methods give a label for the condition type.
 */
using System;
using DataStructure;

namespace UiSupporting.ConditionalFormatting
{
    public class ConditionalFormattingCommonItem
    {
        public bool IsEnabled           { get; set; }
        public DataConditionType ConditionType { get; set; }
        public CellFormat Format { get; set; }

        /// <summary>
        /// content must not be null, because its members are read directly.
        /// </summary>
        internal static ConditionalFormattingCommonItem Create(ConditionalFormattingCommonItemContent content)
        {
            var item = new ConditionalFormattingCommonItem()
            {
                IsEnabled = content.IsEnabled,
                ConditionType = content.ConditionType,
                Format = CellFormat.Create(content.Format),
            };

            return item;
        }

        public ConditionalFormattingCommonItemContent GetContent()
        {
            return new ConditionalFormattingCommonItemContent()
            {
                IsEnabled = IsEnabled,
                ConditionType = ConditionType,
                Format = Format?.GetContent(),
            };
        }

        public string GetConditionTypeText()
        {
            return GetConditionTypeText(this.ConditionType);
        }

        public static string GetConditionTypeText(DataConditionType type)
        {
            switch (type)
            {
                case DataConditionType.Deleted              : return "削除済みレコード";
                case DataConditionType.LinkError            : return "リンクエラーのセル";
                case DataConditionType.CalculationError     : return "計算エラーのセル";
                case DataConditionType.CalculationAutoInputting: return "計算自動入力中のセル";
                case DataConditionType.AutoNumberMark       : return "オートナンバーマーク(*)のセル";
                case DataConditionType.Reference            : return "参照値 (計算/キーリンク)";
                case DataConditionType.NotAllowManualInput  : return "手入力禁止のセル (参照値含む)";

                // Each of the seven handled types has a label, and any other value throws.
                default: throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
