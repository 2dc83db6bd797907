/*
 * Checks mapping groups and items before output. Hard errors throw an InvalidOperationException,
 * and softer problems are collected for a later warning. ValidateGroup and ValidateItem record how
 * often each cell is assigned, which elements overflow the label area, and the repeat orientation
 * that every insert-rows group must share. ValidateLocations reads that recorded orientation, so
 * it must come after an insert-rows group has passed through ValidateGroup. GetWarning then turns
 * the first recorded problem into a message string, or returns null when nothing was recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aspose.Cells.GridDesktop;

namespace Main.Output.Mapping
{
    internal class MappingValidator
    {
        /// <summary>
        /// Counts how many items were placed on each sheet, column and row; a count above 1 means
        /// overlapping assignments, which GetWarning reports.
        /// </summary>
        private readonly Dictionary<CellPositionKey, int> _itemAssignCountDic = new Dictionary<CellPositionKey, int>();
        /// <summary>
        /// Groups and items on the output sheet of a label mapping that do not fit inside
        /// _labelArea; GetWarning reports only the first one, checking items before groups.
        /// </summary>
        private readonly List<IMappingElement> _outOfRangeGroupList = new List<IMappingElement>();
        private readonly List<IMappingElement> _outOfRangeItemList = new List<IMappingElement>();

        /// <summary>
        /// Label bounds built from the label settings; stays null when no settings were passed,
        /// which turns off every label-range check.
        /// </summary>
        private readonly Area _labelArea;

        public MappingType MappingType { get; }
        public int OutputSheetIndex { get; }

        /// <summary>
        /// Null until the first insert-rows group is validated; from then on every further
        /// insert-rows group must use the same orientation.
        /// </summary>
        public RepeatOrientation? RepeatOrientation { get; private set; }
        /// <summary>
        /// Becomes true once any insert-rows group is validated; only Setup sets it back to false.
        /// </summary>
        public bool ShouldValidateLocations { get; private set; }

        public MappingValidator(MappingType mappingType, int outputSheetIndex, LabelSettingData labelSetting)
        {
            MappingType = mappingType;
            OutputSheetIndex = outputSheetIndex;

            if (labelSetting != null)
            {
                // Each range ends at base plus size, so a label at column 2 with width 5 covers
                // columns 2 through 7 as far as Range.Contains is concerned.
                _labelArea = new Area
                {
                    Column = new Range { Start = labelSetting.BaseColumn, End =  labelSetting.BaseColumn + labelSetting.Width },
                    Row = new Range { Start = labelSetting.BaseRow, End =  labelSetting.BaseRow + labelSetting.Height },
                };
            }
        }

        public string GetWarning(GridDesktop desktop)
        {
            // Item overflows take priority over group overflows, and both take priority over
            // overlap messages.
            var outOfRange = _outOfRangeItemList.FirstOrDefault() ?? _outOfRangeGroupList.FirstOrDefault();
            if (outOfRange != null)
                return $@"「{outOfRange.Name}」はラベルの範囲をはみ出しています。";

            var sheets = desktop.Worksheets;
            foreach (var pair in _itemAssignCountDic)
            {
                var position = pair.Key;
                // Positions on a sheet index the desktop does not have, or with negative
                // coordinates, are skipped rather than looked up.
                if (position.Sheet >= 0 && position.Sheet < sheets.Count
                                        && position.Column >= 0 && position.Row >= 0
                                        && pair.Value > 1)
                {
                    var sheet = sheets[position.Sheet];
                    var cell = sheet.Cells[position.Row, position.Column];
                    // The sheet name is prefixed only when the overlapping cell is not on the
                    // output sheet.
                    var noSheetName = position.Sheet == OutputSheetIndex ? null : $@"シート「{sheet.Name}」の ";
                    return $@"{noSheetName}{cell.Name} の位置のセルには割り当てが重なっています。";
                }
            }

            if (_itemAssignCountDic.Count == 0)
                return "項目の割り当てがありません。";

            // Items exist, but every one of them lies on a sheet other than the output sheet.
            if (_itemAssignCountDic.Keys.All(k => k.Sheet != OutputSheetIndex))
                return "出力対象シートには項目の割り当てがありません。";

            return null;
        }

        public void Setup()
        {
            // Only the location flag is cleared; counts, overflow lists and RepeatOrientation keep
            // their values.
            ShouldValidateLocations = false;
        }

        public void ValidateGroup(MappingGroup group)
        {
            // A negative group rectangle throws only when the group's item position is itself
            // non-negative; the message reports this as the group's size running off the sheet.
            if (group.ElementRect.Column < 0 || group.ElementRect.Row < 0)
            {
                if (group.GetItemColumn() >= 0 && group.GetItemRow() >= 0)
                    throw Error($"「{group.Name}」グループのサイズがシートをはみ出しています。");
            }

            var sheetIndex = group.ElementRect.SheetIndex;
            // A null Elements list passes; otherwise every child must share the group's sheet
            // index.
            if (group.Elements?.Any(e => sheetIndex != e.ElementRect.SheetIndex) == true)
                throw Error("同一グループ内の項目は同一シートに割り当てて下さい。\n（グループを複製すると別シートに割り当て出来ます）");

            switch (group.RepetitionMethod)
            {
                case RepetitionMethod.InsertRows:
                    if (MappingType == MappingType.Label)
                        throw Error("ラベルでは繰り返し方法に行・列の挿入は指定出来ません。");
                    // The first insert-rows group fixes RepeatOrientation, so Vertical followed by
                    // Horizontal throws on the second group.
                    if (RepeatOrientation != null && RepeatOrientation != group.RepeatOrientation)
                        throw Error("行・列の挿入に設定したすべての繰り返しで、繰り返し方向を統一してください。");

                    RepeatOrientation = group.RepeatOrientation;
                    ShouldValidateLocations = true;
                    break;
                case RepetitionMethod.LayoutFixed:
                    // Layout-fixed repetition needs an explicit maximum; the builder's label
                    // default of 1 satisfies this.
                    if (group.RepetitionMax == null)
                        throw Error("レイアウト固定の場合は繰り返し数を指定してください。");
                    break;
            }

            // Only label mappings on the output sheet are checked. The group is tested with a
            // rectangle made from its item position and item size, and an overflow is recorded for
            // the warning rather than thrown.
            if (MappingType == MappingType.Label && _labelArea != null && group.ElementRect.SheetIndex == OutputSheetIndex)
            {
                var pseudoItemAreaRect = new ElementRect
                {
                    Column = group.GetItemColumn(),
                    Row = group.GetItemRow(),
                    Width = group.GetItemWidth(),
                    Height = group.GetItemHeight()
                };

                if (!_labelArea.Contains(pseudoItemAreaRect))
                    _outOfRangeGroupList.Add(group);
            }
        }

        public void ValidateItem(MappingItem item)
        {
            // Negative positions throw before the item is counted.
            if (item.Column < 0 || item.Row < 0)
                throw Error("項目の位置がシートの範囲外です。");

            var position = new CellPositionKey(item.SheetIndex, item.Column, item.Row);
            // A missing key leaves count at 0, so the first item on a cell stores 1 and a second
            // stores 2, which GetWarning reports.
            _itemAssignCountDic.TryGetValue(position, out var count);
            _itemAssignCountDic[position] = count + 1;

            if (MappingType == MappingType.Label && _labelArea != null && item.SheetIndex == OutputSheetIndex && !_labelArea.Contains(item.ElementRect))
                _outOfRangeItemList.Add(item);
        }

        public void ValidateSameOrientation(MappingViewNode parentViewNode, RepeatOrientation orientation)
        {
            // Walks from the given node up through every ancestor, starting with the given node
            // itself; nodes without a group are skipped, and any group with a different
            // orientation throws.
            for (var parentNode = parentViewNode; parentNode != null; parentNode = parentNode.ParentNode)
            {
                var parentGroup = parentNode.MappingGroup;
                if (parentGroup != null && parentGroup.RepeatOrientation != orientation)
                    throw Error("行・列の挿入を行う場合、親階層と繰り返し方向を統一する必要があります。");
            }
        }

        public void ValidateLocations(MappingGroup group, IMappingElement[] elements, bool isParent)
        {
            if (group == null || elements == null)
                return;

            // Value throws when no insert-rows group has been validated yet, so this call must
            // follow ValidateGroup for such a group.
            var orientation = RepeatOrientation.Value;
            var sheetIndex = group.ElementRect.SheetIndex;
            var groupRange = GetRange(group, orientation);

            foreach (var element in elements)
            {
                // The group itself and any elements on other sheets are ignored.
                if (element == group)
                    continue;

                if (element.ElementRect.SheetIndex != sheetIndex)
                    continue;

                var itemRange = GetRange(element, orientation);
                // Half-open overlap test on the repeat axis. A group at row 5 with height 3 covers
                // rows 5 to 7, so an item at row 8 passes (8 < 8 is false) but an item at row 7
                // throws.
                if (groupRange.Start < itemRange.End && itemRange.Start < groupRange.End)
                    throw Error((isParent ? "行・列の挿入を行う子階層がある場合、" : "行・列の挿入を行う場合、") + "同じ領域の行 (→方向なら列) に他のデータを配置することは出来ません。");
            }
        }

        /// <summary>
        /// Integer span used both for label bounds and for overlap tests.
        /// </summary>
        private struct Range
        {
            public int Start { get; set; }
            public int End { get; set; }

            public bool Contains(int start, int length)
            {
                // True when start through start+length lies within Start through End; Start 2 and
                // End 7 hold start 3 with length 4, because 3+4 is 7.
                return Start <= start && start + length <= End;
            }
        }

        private class Area
        {
            public Range Column { get; set; }
            public Range Row { get; set; }

            public bool Contains(ElementRect rect)
            {
                return Column.Contains(rect.Column, rect.Width) && Row.Contains(rect.Row, rect.Height);
            }
        }

        private static Range GetRange(IMappingElement element, RepeatOrientation orientation)
        {
            var range = new Range();
            // Horizontal repetition compares column spans and vertical compares row spans; any
            // other value throws ArgumentOutOfRangeException.
            switch (orientation)
            {
                case Output.Mapping.RepeatOrientation.Horizontal:
                    range.Start = element.ElementRect.Column;
                    range.End = range.Start + element.ElementRect.Width;
                    break;
                case Output.Mapping.RepeatOrientation.Vertical:
                    range.Start = element.ElementRect.Row;
                    range.End = range.Start + element.ElementRect.Height;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return range;
        }

        /// <summary>
        /// Every validation failure in this class surfaces as an InvalidOperationException carrying
        /// a user-facing message.
        /// </summary>
        private static Exception Error(string msg)
        {
            return new InvalidOperationException(msg);
        }
    }
}
