/*
 * One user-defined formatting rule of a table: a condition, a format, and a target that is either
 * a single field or a band, which can reach fields in lower bands. Create rebuilds the rule from
 * content by resolving raw ids within its table, and GetContent writes the raw values back.
 * FindMatchLayer tells how closely a field matches the target, and the text methods describe the
 * target and the condition for display.
 */
using DataStructure;
using DataStructure.Util;
using UiSupporting.ConditionFormula;

namespace UiSupporting.ConditionalFormatting
{
    public class ConditionalFormattingTableItem
    {
        public bool           IsEnabled        { get; set; }
        /// <summary>
        /// A non-empty FieldId makes this a field rule, and then BandId and ApplyToLowerLayer are
        /// not used for matching or for finding the target.
        /// </summary>
        public bool           IsCellTarget     => !FieldId.IsEmpty;
        public BandId         BandId           { get; set; }
        public bool           ApplyToLowerLayer { get; set; }
        public FieldId        FieldId          { get; set; }
        public ConditionBundle     Condition        { get; set; }
        public CellFormat     Format           { get; set; }

        internal static ConditionalFormattingTableItem Create(ConditionalFormattingTableItemContent content, TableId tableId, IdCreator idCreator)
        {
            var item = new ConditionalFormattingTableItem()
            {
                IsEnabled = content.IsEnabled,
                BandId = idCreator.GetBandId(tableId.Value, content.Band),
                ApplyToLowerLayer = content.ApplyToLowerLayer,
                FieldId = idCreator.GetFieldId(tableId.Value, content.Field),
                Format = CellFormat.Create(content.Format),
            };

            // The condition is built last because it needs the band, which GetBand finds from the
            // FieldId or BandId set above.
            var table = idCreator.Db.GetTable(tableId);
            var band = item.GetBand(table);
            item.Condition = ConditionBundle.Create(content.Condition, tableId, idCreator, band); 

            return item;
        }

        public ConditionalFormattingTableItemContent GetContent()
        {
            return new ConditionalFormattingTableItemContent()
            {
                IsEnabled = IsEnabled,
                Band = BandId.Value,
                ApplyToLowerLayer = ApplyToLowerLayer,
                Field = FieldId.Value,
                Condition = Condition?.GetContent(),
                Format = Format?.GetContent(),
            };
        }

        public IBand GetBand(ITable table)
        {
            // For a field rule the band is the field's own band, and a field missing from the
            // table gives null.
            if (!IsCellTarget) return table.Schema.GetBand(this.BandId);
            
            // フィールドに対して設定
            return table.GetField(FieldId)?.Band;
        }

        /// <summary> フィールドが何番目の階層か? 0=直下, 1=親階層, 2=親の親... 不一致は -1 </summary>
        public int FindMatchLayer(IField field)
        {
            // フィールドに対して設定
            if (!FieldId.IsEmpty)
            {
                // 最も優先的に判定
                if (FieldId != field.Id) return -1;
                return 0;
            }

            var band = field.Band;
            if (BandId == band.Id) return 0;
            if (!ApplyToLowerLayer) return -1;

            // Counting starts at 1 for the parent band. With the rule on band P, a field in a
            // child of P returns 1, and a field in a grandchild of P returns 2.
            int iLayer = 1;
            for (var parent = band.GetParentBand(); parent != null; parent = parent.GetParentBand())
            {
                if (BandId == parent.Id) return iLayer;
                iLayer++;
            }

            return -1;
        }

        public string GetTargetText(ITable table)
        {
            if (IsCellTarget)
            {
                var field = table.GetField(this.FieldId);
                var name = field?.Name;

                if (!string.IsNullOrEmpty(name)) return "「" + name + "」フィールド";
            }
            else
            {
                if (table.GetRootBandId() == this.BandId)
                {
                    return "最上位階層";
                }
                else
                {
                    var band = table.Schema.GetBand(this.BandId);
                    var name = band?.Name;

                    if (!string.IsNullOrEmpty(name)) return "「" + name + "」階層";
                }
            }

            // A missing field or band, or an empty name, gives an empty string.
            return "";
        }

        public string GetConditionText(ITable table)
        {
            var band = this.GetBand(table);
            // Shows "(条件エラー)" when there is no condition or its text is null.
            return Condition?.GetDisplayText(band) ?? "(条件エラー)";
        }
    }
}
