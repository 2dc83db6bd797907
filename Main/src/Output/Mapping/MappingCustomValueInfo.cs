/*
 * Wraps a user-defined custom item as a value to print into report cells, so it can sit in a
 * mapping beside field values. Instances come from one of two factories: one takes a live
 * CustomItemInfo, and the other rebuilds one from serialized content and yields null when the
 * custom item cannot be rebuilt. GetContent turns it back into content. At output time,
 * ExtractCellValues builds cell data from the record, the custom item and the calculation context,
 * then hands it to the shared base routine that writes the values into the cells.
 */
using System;
using System.Collections.Generic;
using Aspose.Cells;
using DataStructure.Calculation;
using DataStructure.Util;
using Main.Output.CustomItem;

namespace Main.Output.Mapping
{
    public class MappingCustomValueInfo : MappingValueInfo
    {
        /// <summary>
        /// 名称
        /// </summary>
        public override string Name => CustomItemInfo.DisplayName;

        /// <summary>
        /// タイプ
        /// </summary>
        public override MappingValueType ValueType => MappingValueType.Custom;

        /// <summary>
        /// 複数値かどのかを示す
        /// </summary>
        public override bool IsMultiValue => CustomItemInfo.IsMultiValue;

        /// <summary>
        /// 独自値情報
        /// </summary>
        public CustomItemInfo CustomItemInfo { get; private set; }
        
        /// <summary>
        /// 独自値が何割当目か
        /// </summary>
        public long CustomKeyNo { get; private set; }

        /// <summary>
        /// Code outside this class builds instances only through the Create factories, which fill
        /// the private setters through object initializers.
        /// </summary>
        private MappingCustomValueInfo()
        {
            // JsonSerializer.Deserialize 対策
        }

        /// <summary>
        /// MappingCustomValueInfoのファクトリ
        /// </summary>
        public static MappingValueInfo Create(CustomItemInfo customItemInfo, long customKeyNo,
            MappingMultiValueInfo multiValueInfo = null)
        {
            // A null multiValueInfo leaves the base class writing from value index 0.
            return new MappingCustomValueInfo
            {
                MultiValueInfo = multiValueInfo,
                CustomItemInfo = customItemInfo,
                CustomKeyNo = customKeyNo,
            };
        }

        /// <summary>
        /// MappingCustomValueInfoのファクトリ
        /// </summary>
        public static MappingValueInfo Create(MappingValueInfoContent content, IdCreator idCreator, DataStructure.ITable table)
        {
            // Null here travels up through MappingValueInfo.AbstractCreate to MappingItem.Create,
            // which then drops the whole item.
            var customItemInfo = CustomItemInfo.Create(content.CustomItemInfo, idCreator, table);
            if (customItemInfo == null)
                return null;

            return new MappingCustomValueInfo
            {
                MultiValueInfo = content.MultiValueInfo,
                CustomItemInfo = customItemInfo,
                CustomKeyNo = content.CustomKeyNo,
            };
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
                CustomItemInfo = this.CustomItemInfo.GetContent(),
                CustomKeyNo = CustomKeyNo,
            };
            return content;
        }

        /// <summary>
        /// Gets the part key.
        /// </summary>
        public override string GetPartKey()
        {
            // For example, CustomKeyNo 3 gives "c3". The "c" prefix keeps custom keys apart from
            // the "f" keys of field values and the "b"/"r" keys of groups.
            return $"c{CustomKeyNo}";
        }

        /// <summary>
        /// 固有情報を置き換える (シリアライズとの関係でIキャストしていない引数にしているので注意)
        /// </summary>
        public void SetCustomItemInfo(CustomItemInfo info)
        {
            // Name and IsMultiValue read CustomItemInfo on every access, so they follow the
            // replacement at once.
            this.CustomItemInfo = info;
        }

        /// <summary>Extracts cell values.</summary>
        public override void ExtractCellValues(
            IEnumerable<Cell> cells, DataStructure.IRecord record, CalculationContextInfo info)
        {
            // Unlike the field variant, the calculation context is passed on, because a custom
            // value is built from it as well as from the record.
            var cellData = new MappingCellData(record, this.CustomItemInfo, info);
            PutCellValues(cells, cellData);
        }
    }
}
