/*
 * Abstract base for a value printed into report cells. Subclasses supply the name, type, part key,
 * serialized content and value extraction. AbstractCreate reads the stored type and hands the
 * content to the matching subclass factory. PutCellValues is the shared writer that both
 * subclasses call after building their cell data.
 */
using Aspose.Cells;
using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using DataStructure.Calculation;
using DataStructure.Util;

namespace Main.Output.Mapping
{
    /// <summary>
    /// 帳票に出す値
    /// </summary>
    public abstract class MappingValueInfo
    {
        /// <summary>
        /// 値の繰り返し
        /// </summary>
        public MappingMultiValueInfo MultiValueInfo { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// タイプ
        /// </summary>
        public abstract MappingValueType ValueType { get; }

        /// <summary>
        /// 複数値かどのかを示す
        /// </summary>
        public abstract bool IsMultiValue { get; }

        /// <summary>
        /// Serializable な content を作る
        /// </summary>
        public abstract MappingValueInfoContent GetContent();

        /// <summary>
        /// Gets the part key.
        /// </summary>
        public abstract string GetPartKey();

        /// <summary>
        /// Creates a new instance from content
        /// </summary>
        public static MappingValueInfo AbstractCreate(MappingValueInfoContent content,
            IdCreator idCreator, ITable table)
        {
            // Null content gives null, which makes MappingItem.Create drop the item.
            if (content == null)
                return null;

            // Only the field and custom types are handled; any other type throws.
            switch (content.ValueType)
            {
                case MappingValueType.Field:
                    return MappingFieldValueInfo.Create(content, idCreator, table);

                case MappingValueType.Custom:
                    return MappingCustomValueInfo.Create(content, idCreator, table);

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>Extracts cell values.</summary>
        public abstract void ExtractCellValues(
            IEnumerable<Cell> cells, IRecord record, CalculationContextInfo info);

        /// <summary>Puts cell values.</summary>
        internal void PutCellValues(IEnumerable<Cell> cells, MappingCellData cellData)
        {
            // When there are no values, all cells are left untouched.
            var values = cellData.Values;
            if (values == null)
                return;
            // For example, with StartIndex 2, 5 values and 4 cells, values 2, 3 and 4 fill the
            // first three cells and the fourth cell is left as it was.
            int index = MultiValueInfo?.StartIndex ?? 0;
            foreach (var cell in cells)
            {
                if (values.Length <= index)
                    break;
                object value = values[index++];
                cell.PutValue(value);
                // Each cell is formatted right after its value is written.
                cellData.FormatCell(cell);
            }
        }
    }
}
