/*
 * Maps one field of a record to report cells. Create resolves the stored field id within the given
 * table and returns null when no such field exists, which removes the item. GetContent stores only
 * the field id and the multi-value layout. ExtractCellValues reads the field's values from the
 * record and lets the base class write them into the cells.
 */
using System.Collections.Generic;
using System.Linq;
using Aspose.Cells;
using DataStructure;
using DataStructure.Calculation;
using DataStructure.Util;

namespace Main.Output.Mapping
{
    /// <summary>
    /// フィールドから取る帳票に出す値
    /// </summary>
    public class MappingFieldValueInfo : MappingValueInfo
    {
        /// <summary>
        /// 名称
        /// </summary>
        public override string Name => Field.Name;

        /// <summary>
        /// タイプ
        /// </summary>
        public override MappingValueType ValueType => MappingValueType.Field;

        /// <summary>
        /// 複数値かどのかを示す
        /// </summary>
        public override bool IsMultiValue => Field.IsMultiValue;
        
        /// <summary>
        /// 取得元フィールド
        /// </summary>
        public IField Field { get; set; }

        /// <summary>
        /// Creates a new MappingFieldValueInfo from content
        /// </summary>
        public static MappingFieldValueInfo Create(MappingValueInfoContent content,
            IdCreator idCreator, ITable table)
        {
            // The id is resolved against the table passed in, which for elements inside a
            // reference group is the referenced table.
            var fieldId = idCreator.GetFieldId(table, content.Field);
            var field = table.GetField(fieldId);
            if (field == null)
                return null;

            var info = new MappingFieldValueInfo
            {
                MultiValueInfo = content.MultiValueInfo,
                Field = field,
            };
            return info;
        }

        /// <summary>
        /// Serializable な content を作る
        /// </summary>
        public override MappingValueInfoContent GetContent()
        {
            var content = new MappingValueInfoContent
            {
                ValueType = ValueType,
                MultiValueInfo = MultiValueInfo,
                Field = Field?.Id.Value ?? 0
            };
            return content;
        }

        /// <summary>
        /// Gets the part key.
        /// </summary>
        public override string GetPartKey()
        {
            // Only FieldIndex is used: a field with FieldIndex 5 gives "f5", whatever band it is
            // in.
            return $"f{Field.Id.FieldIndex}";
        }

        /// <summary>Extracts cell values.</summary>
        public override void ExtractCellValues(
            IEnumerable<Cell> cells, IRecord record, CalculationContextInfo info)
        {
            // The calculation context is not needed, since the values come straight from the
            // field.
            var cellData = new MappingCellData(record, this.Field);
            this.PutCellValues(cells, cellData);
        }
    }
}
