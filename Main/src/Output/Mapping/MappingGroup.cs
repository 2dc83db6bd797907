/*
 * A repeating block on the report sheet. Its records are either the child records of one band or
 * the records linked from a referenced table, and it holds nested items and groups that are laid
 * out once per record. Create rebuilds the group from content: it resolves the band and the
 * reference first, then resolves the children, sort fields and filter against the referenced table
 * if there is one, and against the current table otherwise. Measure computes ElementRect from the
 * children's rectangles plus margins, padding and fixed repetitions. The body and item position
 * getters read ElementRect, so Measure must run before them. GetSortText and GetFilterText build
 * the labels for the settings list.
 */
using Aspose.Cells;
using UiSupporting.ConditionFormula;
using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using DataStructure.Calculation;
using DataStructure.Sorting;
using DataStructure.Util;

namespace Main.Output.Mapping
{
    /// <summary>
    /// 出力先の帳票に設定するマッピンググループ
    /// </summary>
    public class MappingGroup : IMappingElement
    {
        #region プロパティ

        /// <summary>要素種別</summary>
        public MappingElementType ElementType => MappingElementType.Group;

        /// <summary>要素の固有キー</summary>
        public string PartKey => GetPartKey();

        /// <summary>要素の名称</summary>
        public string Name => GetName();

        /// <summary>グループの種類</summary>
        public MappingGroupType GroupType { get; set; }

        /// <summary>取得先帯</summary>
        public DataStructure.IBand Band { get; set; }

        /// <summary>参照テーブル</summary>
        public RefTableInfo RefTableInfo { get; set; }

        /// <summary>この要素を描画する向き</summary>
        public RepeatOrientation RepeatOrientation { get; set; } = RepeatOrientation.Vertical;

        /// <summary>繰り返し数上限 ((null)では不明指定)</summary>
        public int? RepetitionMax { get; set; }

        /// <summary>繰り返し方法</summary>
        public RepetitionMethod RepetitionMethod { get; set; } = RepetitionMethod.InsertRows;

        /// <summary>繰返しサイズ設定</summary>
        public RepetitionSize RepetitionSize { get; set; }

        /// <summary>出力先エリア範囲 (設定つかない時は(0,0)サイズの無効データ)</summary>
        public ElementRect ElementRect { get; private set; }

        /// <summary>表示要素のリスト</summary>
        public IMappingElement[] Elements { get; set; }

        /// <summary>ソート項目 null：なし</summary>
        public SortingField[] SortingFields { get; set; }

        /// <summary>既定の絞込み条件</summary>
        public ConditionBundle FilterCondition { get; set; }

        #endregion

        /// <summary>
        /// Creates a new MappingGroup from content
        /// </summary>
        public static MappingGroup Create(MappingElementContent content, IdCreator idCreator, DataStructure.ITable table)
        {
            // A null band here is allowed only when no band number was stored; a stored number
            // that fails to resolve makes Create return null.
            var band = content.GetBand(idCreator, table);

            // グループにはその主体となる帯が必要！
            if (content.Band != null && band == null)
                return null;

            // The same rule applies to the reference: a stored but unresolvable reference returns
            // null from the next check.
            var refTableInfo = content.GetRefTableInfo(idCreator, table);

            if (content.RefTableInfo != null && refTableInfo == null)
                return null;

            // Everything nested under a reference group resolves fields against the referenced
            // table, not the outer one.
            var linkedTable = refTableInfo?.RefTable ?? table;
            
            var group = new MappingGroup
            {
                GroupType = content.GroupType,
                Band = band,
                RefTableInfo = refTableInfo,
                RepeatOrientation = content.RepeatOrientation,
                RepetitionMax = content.RepetitionMax,
                RepetitionMethod = content.RepetitionMethod, 
            };
            // A default RepetitionSize replaces a missing one, so the layout getters and Measure
            // can read margin and padding without null checks.
            group.RepetitionSize = content.RepetitionSize ??
                new RepetitionSize();
            // Recursion: nested groups go through this same Create against linkedTable.
            group.Elements = MappingData.GetElements(content.Elements, idCreator, linkedTable);
            group.SortingFields = SortingField.GetSortingFields(content.SortingFields, linkedTable);

            // This must come after the initializer, because GetTargetBand reads GroupType, Band
            // and RefTableInfo to pick the band the filter is bound to.
            var band2 = group.GetTargetBand();
            group.FilterCondition = ConditionBundle.Create(
                content.FilterCondition, linkedTable.Id, idCreator, band2);

            return group;
        }

        /// <summary>
        /// Serializable な content を作る
        /// </summary>
        public MappingElementContent GetContent()
        {
            // Null sub-objects stay null in the content instead of throwing.
            var content = new MappingElementContent
            {
                ElementType = ElementType,
                GroupType = GroupType,
                Band = Band?.Id.Value,
                RefTableInfo = RefTableInfo?.GetContent(),
                RepeatOrientation = RepeatOrientation,
                RepetitionMax = RepetitionMax,
                RepetitionMethod = RepetitionMethod,
                RepetitionSize = RepetitionSize,
                Elements = Elements?.Select(e => e.GetContent()).ToArray(),
                SortingFields = SortingField.GetContents(SortingFields),
                FilterCondition = FilterCondition?.GetContent(),
            };
            return content;
        }

        /// <summary>
        /// Gets the column for drawing this element.
        /// </summary>
        public int GetBodyColumn()
        {
            // Only the repeat direction is offset by the leading margin. For example, Column 10
            // with horizontal repetition and MarginBegin 1 gives 11; with vertical repetition it
            // gives 10.
            return ElementRect.Column + (RepeatOrientation == RepeatOrientation.Horizontal
                ? RepetitionSize.MarginBegin
                : 0);
        }

        /// <summary>
        /// Gets the row for drawing this element.
        /// </summary>
        public int GetBodyRow()
        {
            return ElementRect.Row + (RepeatOrientation == RepeatOrientation.Vertical
                ? RepetitionSize.MarginBegin
                : 0);
        }

        /// <summary>
        /// Gets the column for drawing this element.
        /// </summary>
        public int GetItemColumn()
        {
            // The leading padding is added on top of the margin: Column 10, MarginBegin 1 and
            // PaddingBegin 2 give 13 when horizontal.
            return ElementRect.Column + (RepeatOrientation == RepeatOrientation.Horizontal
                ? RepetitionSize.MarginBegin + RepetitionSize.PaddingBegin
                : 0);
        }

        /// <summary>
        /// Gets the row for drawing this element.
        /// </summary>
        public int GetItemRow()
        {
            return ElementRect.Row + (RepeatOrientation == RepeatOrientation.Vertical
                ? RepetitionSize.MarginBegin + RepetitionSize.PaddingBegin
                : 0);
        }

        /// <summary>
        /// Gets the width for drawing this element.
        /// </summary>
        public int GetItemWidth()
        {
            // For example, Width 20 with MarginSize 2 and PaddingSize 3 gives 15 when horizontal;
            // vertical groups keep the full width.
            return ElementRect.Width - (RepeatOrientation == RepeatOrientation.Horizontal
                ? RepetitionSize.MarginSize + RepetitionSize.PaddingSize
                : 0);
        }

        /// <summary>
        /// Gets the height for drawing this element.
        /// </summary>
        public int GetItemHeight()
        {
            return ElementRect.Height - (RepeatOrientation == RepeatOrientation.Vertical
                ? RepetitionSize.MarginSize + RepetitionSize.PaddingSize
                : 0);
        }

        /// <summary>
        /// Gets the part key.
        /// </summary>
        private string GetPartKey()
        {
            switch (GroupType)
            {
                case MappingGroupType.Table:
                    throw new NotImplementedException(nameof(MappingGroupType.Table));

                case MappingGroupType.ChildRecords:
                    // For example, a band whose id value is 12 gives "b12".
                    return $"b{Band.Id.Value}";

                case MappingGroupType.RefTable:
                    var fieldId = RefTableInfo.RefField.Id;
                    // The band index is dropped for band 1. For example, BandIndex 1 and
                    // FieldIndex 4 give "4", while BandIndex 2 gives "2.4". With table id 7 the
                    // key becomes "r7.4" or "r7.2.4".
                    string indexText = fieldId.BandIndex == 1
                        ? fieldId.FieldIndex.ToString()
                        : $"{fieldId.BandIndex}.{fieldId.FieldIndex}";
                    return $"r{RefTableInfo.RefTable.Id.Value}.{indexText}";

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        private string GetName()
        {
            // The name comes from the band for child-record groups and from the reference's
            // display name for reference groups.
            switch (GroupType)
            {
                case MappingGroupType.Table:
                    throw new NotImplementedException(nameof(MappingGroupType.Table));

                case MappingGroupType.ChildRecords:
                    return Band.Name;

                case MappingGroupType.RefTable:
                    return RefTableInfo.Name;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Measures this element. Sets ElementRect property.
        /// </summary>
        public void Measure()
        {
            // The sentinels start inverted, so the first child's rectangle sets all four bounds.
            int sheetIndex = -1;
            int left = int.MaxValue;
            int top = int.MaxValue;
            int right = int.MinValue;
            int bottom = int.MinValue;
            if (Elements != null)
                foreach (var element in Elements)
                {
                    // Children are measured first, so nested groups have an up-to-date ElementRect
                    // before it is read.
                    element.Measure();
                    var rect = element.ElementRect;
                    // The sheet index is taken from the first child only.
                    if (sheetIndex < 0)
                        sheetIndex = rect.SheetIndex;
                    if (rect.Column < left) left = rect.Column;
                    if (rect.Row < top) top = rect.Row;
                    // right and bottom are exclusive, one past the last column and row covered.
                    if (right < rect.Column + rect.Width) right = rect.Column + rect.Width;
                    if (bottom < rect.Row + rect.Height) bottom = rect.Row + rect.Height;
                }

            // With no children, or with children that cover no area, the group gets an empty
            // ElementRect.
            if (sheetIndex >= 0 && left < right && top < bottom)
            {
                // PaddingSize acts as the gap between one repetition and the next.
                int sep = RepetitionSize.PaddingSize;
                switch (RepeatOrientation)
                {
                    case RepeatOrientation.Horizontal:
                        {
                            // Example: children span left 5 to right 8, PaddingSize 1, MarginBegin
                            // 1, PaddingBegin 0, MarginEnd 1, PaddingEnd 0, and RestCount 2. Then
                            // width = 4, left = 4, right = 8 + 1 + 4*2 = 17, and Width = 13.
                            int width = right - left + sep;
                            left -= RepetitionSize.MarginBegin + RepetitionSize.PaddingBegin;
                            right += RepetitionSize.MarginEnd + RepetitionSize.PaddingEnd + width * RestCount();
                            break;
                        }
                    case RepeatOrientation.Vertical:
                        {
                            // Same calculation as the horizontal case, applied to rows and height.
                            int height = bottom - top + sep;
                            top -= RepetitionSize.MarginBegin + RepetitionSize.PaddingBegin;
                            bottom += RepetitionSize.MarginEnd + RepetitionSize.PaddingEnd + height * RestCount();
                            break;
                        }
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                ElementRect = new ElementRect
                {
                    SheetIndex = sheetIndex,
                    Column = left,
                    Row = top,
                    Width = right - left,
                    Height = bottom - top,
                };
            }
            else
            {
                ElementRect = new ElementRect();
            }
        }

        /// <summary>
        /// Gets the number of additional repetitions.
        /// </summary>
        private int RestCount()
        {
            // Gives how many repetitions beyond the first must be reserved in the layout.
            switch (RepetitionMethod)
            {
                case RepetitionMethod.InsertRows:
                    // InsertRows reserves space for a single repetition only.
                    return 0;
                case RepetitionMethod.LayoutFixed:
                    // For example, RepetitionMax 5 gives 4 extra; a null or 0 maximum gives 0.
                    return Math.Max(0, (RepetitionMax ?? 0) - 1);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// 対象帯を取得する
        /// </summary>
        public DataStructure.IBand GetTargetBand()
        {
            return GetTargetBandInternal();
        }
        private DataStructure.IBand GetTargetBandInternal()
        {
            switch (GroupType)
            {
                case MappingGroupType.Table:
                    throw new NotImplementedException();

                case MappingGroupType.ChildRecords:
                    return Band;

                case MappingGroupType.RefTable:
                    // Reference groups act on the root band of the referenced table.
                    return RefTableInfo.RefTable.GetRootBand();

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// このグループが対象とするレコード集合を取得する
        /// </summary>
        public DataStructure.IRecord[] GetTargetRecords(DataStructure.IRecord record)
        {
            switch (GroupType)
            {
                case MappingGroupType.Table:
                    throw new NotImplementedException();

                case MappingGroupType.ChildRecords:
                    // A null child table is passed on as null, not as an empty array.
                    var childRecords = record.GetChildTable(Band.Id);
                    if (childRecords == null)
                        return null;
                    return childRecords.ToArray();

                case MappingGroupType.RefTable:
                    // The links are collected from the root record, so a group nested under child
                    // records still finds the references of the top-level record.
                    var recordIds = record.GetRootRecord(true).GetLinkRefRecordIds(
                        RefTableInfo.RefTable.Id, RefTableInfo.RefField.Id, true);
                    var refRecords = RefTableInfo.RefTable.GetRecords(recordIds).Cast<DataStructure.IRecord>();
                    return refRecords.ToArray();

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// 帳票種別別設定一覧に表示するための「並び順」を取得する
        /// </summary>
        public string GetSortText()
        {
            // "標準" is shown when there are no sort fields, or when none of them resolve to a
            // field.
            string text = GetSortTextInternal();
            if (!string.IsNullOrEmpty(text))
                return text;

            return "標準";
        }

        /// <summary>
        /// 帳票種別別設定一覧に表示するための「並び順」を取得する
        /// </summary>
        private string GetSortTextInternal()
        {
            if (this.SortingFields != null && this.SortingFields.Any())
            {
                var band = GetTargetBand();
                var list = new List<string>();
                foreach (var sortingField in this.SortingFields)
                {
                    // Sort fields whose field is not in the target band are skipped. If all are
                    // skipped, the empty join falls back to "標準".
                    var field = band.GetField(sortingField.FieldId);
                    if (field != null)
                        list.Add(field.Name + "(" + sortingField.DirectionText + ")");
                }
                return string.Join(", ", list);
            }

            return null;
        }

        /// <summary>
        /// 帳票種別別設定一覧に表示するための「対象データ」を取得する
        /// </summary>
        public string GetFilterText()
        {
            var band = GetTargetBand();
            // "なし" is shown when there is no filter or the filter yields no display text.
            return FilterCondition?.GetDisplayText(band) ?? "なし";
        }
    }
}
