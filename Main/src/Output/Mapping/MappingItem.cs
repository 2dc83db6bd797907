/*
 * A single mapped value anchored at one cell on a sheet. Create builds it from content and returns
 * null when its value info cannot be resolved, so a missing field or custom item drops the item.
 * Measure sets ElementRect to one cell, stretched along the multi-value direction when the value
 * repeats. The enclosing MappingGroup combines these rectangles. PartKey and Name come from the
 * value info.
 */
using Aspose.Cells;
using Main.Output.CustomItem;
using System;
using System.Linq;
using DataStructure;
using DataStructure.Calculation;
using DataStructure.Util;

namespace Main.Output.Mapping
{
    /// <summary>
    /// 出力先の帳票に設定するマッピング項目情報
    /// </summary>
    public class MappingItem : IMappingElement
    {
        #region プロパティ

        /// <summary>要素種別</summary>
        public MappingElementType ElementType => MappingElementType.Item;

        /// <summary>要素の固有キー</summary>
        public string PartKey => ValueInfo.GetPartKey();

        /// <summary>要素の名称</summary>
        public string Name => ValueInfo.Name;

        /// <summary>シートNo</summary>
        public int SheetIndex { get; set; }

        /// <summary>行番号 (1から)</summary>
        public int Row { get; set; }

        /// <summary>列番号 (1から)</summary>
        public int Column { get; set; }

        /// <summary>
        /// 帳票に出す値
        /// </summary>
        public MappingValueInfo ValueInfo { get; set; }

        /// <summary>出力先エリア範囲 (設定つかない時は(0,0)サイズの無効データ)</summary>
        public ElementRect ElementRect { get; private set; }

        #endregion

        /// <summary>
        /// Creates a new MappingItem from content
        /// </summary>
        public static MappingItem Create(MappingElementContent content, IdCreator idCreator, ITable table)
        {
            // The value type in the content decides whether a field value or a custom value is
            // built.
            var valueInfo = MappingValueInfo.AbstractCreate(content.ValueInfo, idCreator, table);
            if (valueInfo == null)
                return null;

            var item = new MappingItem
            {
                SheetIndex = content.SheetIndex,
                Row = content.Row,
                Column = content.Column,
                ValueInfo = valueInfo,
            };
            return item;
        }

        /// <summary>
        /// Serializable な content を作る
        /// </summary>
        public MappingElementContent GetContent()
        {
            // Only the item-region properties are filled; the group properties keep their
            // defaults.
            return new MappingElementContent
            {
                ElementType = ElementType,
                SheetIndex = SheetIndex,
                Row = Row,
                Column = Column,
                ValueInfo = ValueInfo?.GetContent(),
            };
        }

        /// <summary>
        /// Measures this element. Sets ElementRect property.
        /// </summary>
        public void Measure()
        {
            var rect = new ElementRect
            {
                SheetIndex = SheetIndex,
                Column = Column,
                Row = Row,
                Width = 1,
                Height = 1,
            };
            // ValueInfo must be set before Measure is called; Create guarantees it.
            var multi = ValueInfo.MultiValueInfo;
            if (multi != null)
            {
                // The span runs from the first cell to the last. For example, CountMax 3 and
                // RepeatDistance 2 give 2*2+1 = 5 cells, and CountMax 1 gives 1.
                int length = (multi.CountMax - 1) * multi.RepeatDistance + 1;
                switch (multi.RepeatOrientation)
                {
                    case RepeatOrientation.Horizontal:
                        rect.Width = length;
                        break;
                    case RepeatOrientation.Vertical:
                        rect.Height = length;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            this.ElementRect = rect;
        }
    }
}
