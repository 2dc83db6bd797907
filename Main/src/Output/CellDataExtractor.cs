/*
 * Fills the template workbook with record data as laid out by the mapping elements, either one
 * record per form or several records placed as a grid of labels on each page. The constructor
 * duplicates the mapping for the given table, measures it, and sorts its elements by cell
 * position. Each extraction creates a WorkbookManipulator over the template and walks the element
 * tree through ExtractRecord. Groups are filtered, sorted and repeated, and items write cell
 * values. GetResult then recalculates formulas, optionally adjusts the paper size, and hides or
 * activates sheets before wrapping the book in an ExtractorResult.
 */
using Aspose.Cells;
using CommonData;
using DataStructure;
using DataStructure.Calculation;
using DataStructure.Sorting;
using Main.Data;
using Main.Output.Mapping;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Xps.Packaging;
using UtilitiesLib.IO;

namespace Main.Output
{
    public class CellDataExtractor
    {
        /// <summary>
        /// Both options default to true, and GetResult uses a fresh default instance when null is
        /// passed.
        /// </summary>
        public class ExtractorArgs
        {
            /// <summary>
            /// 出力されないシートを削除する
            /// </summary>
            public bool HideUnnecessarySheets { get; set; } = true;

            /// <summary>
            /// 印刷範囲に最も近い用紙サイズに合わせる
            /// </summary>
            public bool AdjustPaperSize { get; set; } = true;
        }

        private readonly Workbook _templateWorkbook;
        /// <summary>
        /// Holds the table-specific duplicate, not the argument; the constructor measures and
        /// reorders this copy's elements in place.
        /// </summary>
        private readonly MappingData _mappingData;
        private readonly ITable _table;
        private readonly string _templateName;

        /// <summary>
        /// Used only to take the database access lock while group records are sorted.
        /// </summary>
        private IDatabase Db => _table.Db;

        /// <summary>
        /// LabelStartPosition is the zero-based number of label slots to leave empty at the start
        /// of the first page; GetText shows it one-based, so 2 is shown as the 3rd position.
        /// </summary>
        public class LabelArgs
        {
            public int LabelStartPosition { get; set; }

            public ExtractingOrientation Orientation { get; set; }

            public string GetText()
            {
                string orientation = NameAttribute.GetName(Orientation);
                return $"{orientation}、{LabelStartPosition + 1}番目から出力";
            }

        }

        /// <summary>
        /// N fills each column top to bottom before moving one column right, while Z fills each row
        /// left to right before moving one row down.
        /// </summary>
        public enum ExtractingOrientation
        {
            [Name("上から下へ")]
            N,

            [Name("左から右へ")]
            Z,
        }

        public MappingType MappingType => _mappingData.MappingType;

        /// <summary>
        /// Ceiling division over records plus skipped slots: with 10 records, start 3 and 4 labels
        /// per sheet, (10 + 3 + 3) / 4 gives 4 sheets. A null labelArgs counts as start 0, and a
        /// Count of 0 throws DivideByZeroException.
        /// </summary>
        public static int GetLabelSheetCount(int recordCount, LabelSettingData labelSetting, LabelArgs labelArgs)
        {
            int startPos = labelArgs?.LabelStartPosition ?? 0;
            int sheetCount = (recordCount + startPos + labelSetting.Count - 1) / labelSetting.Count; // 切り上げ
            return sheetCount;
        }

        public int GetLabelSheetCount(int recordCount, LabelArgs labelArgs)
        {
            var labelSetting = _mappingData.LabelSetting;
            return GetLabelSheetCount(recordCount, labelSetting, labelArgs);
        }

        public CellDataExtractor(Workbook templateWorkbook, MappingData mappingData, ITable table, string templateName)
        {
            _templateWorkbook = templateWorkbook;
            _mappingData = mappingData.Duplicate(table);
            _table = table;
            _templateName = templateName;
            _mappingData.Measure();
            // When no InsertRows group exists this is null, so elements are sorted row first; only
            // a horizontally repeating InsertRows group switches the sort to column first.
            var repeatMode = GetRepeatOrientation(_mappingData.Elements);
            bool rowSort = repeatMode != RepeatOrientation.Horizontal;
            SortByLocation(_mappingData.Elements, rowSort);
        }

        /// <summary>
        /// Depth-first search in element order that returns the orientation of the first InsertRows
        /// group met; a group's children are searched only when the group itself is not InsertRows,
        /// and null means none was found.
        /// </summary>
        private static RepeatOrientation? GetRepeatOrientation(IMappingElement[] elements)
        {
            if (null == elements)
            {
                return null;
            }

            foreach (var group in elements.OfType<MappingGroup>())
            {
                if (group.RepetitionMethod == RepetitionMethod.InsertRows)
                {
                    return group.RepeatOrientation;
                }

                var orientation = GetRepeatOrientation(group.Elements);
                if (orientation != null)
                {
                    return orientation;
                }
            }

            return null;
        }

        /// <summary>
        /// Children are sorted before their own level, and Array.Sort(keys, elements) reorders the
        /// elements in place along with their keys; the original index in each key breaks ties, so
        /// equal positions keep their order even though Array.Sort is unstable.
        /// </summary>
        private static void SortByLocation(IMappingElement[] elements, bool rowSort)
        {
            if (null == elements)
            {
                return;
            }

            foreach (var group in elements.OfType<MappingGroup>())
            {
                SortByLocation(group.Elements, rowSort);
            }

            var keys = elements.Select((e, index) => new SortKey(e, index, rowSort)).ToArray();
            Array.Sort(keys, elements);
        }

        /// <summary>
        /// Uses the same start index as ExtractLabelRecords, clamped at 0 because the first page
        /// starts before record 0 when slots are skipped. With 4 labels and start 3, page 0 gives
        /// -3 and therefore record 0, while page 1 gives record 1. Returns null past the end;
        /// labelArgs must not be null.
        /// </summary>
        public IRootRecord GetLabelFirstRecord(IList<IRootRecord> records, int pageIndex, LabelArgs labelArgs)
        {
            int labelCount = _mappingData.LabelSetting?.Count ?? 0;
            int index = Math.Max(0, pageIndex * labelCount - labelArgs.LabelStartPosition);
            if (index >= records.Count)
            {
                return null;
            }
            else
            {
                return records[index];
            }
        }

        public ExtractorResult ExtractLabelRecords(IList<IRootRecord> records, int pageIndex, LabelArgs labelArgs, ExtractorArgs args = null)
        {
            var manipulator = new WorkbookManipulator(_templateWorkbook);
            var labelSetting = _mappingData.LabelSetting;

            // Slots whose index falls outside the record list are skipped, so the leading skipped
            // slots and the tail of the last page stay as in the template; the offset moves in
            // whole label units, and record numbers count across the full list.
            void Extract(int col, int row, int index)
            {
                if (0 <= index && index < records.Count)
                {
                    CalculationContextInfo info = GetContextInfo(index, records.Count);
                    manipulator.SetOffset(col * labelSetting.HorizontalUnits, row * labelSetting.VerticalUnits);
                    ExtractRecord(manipulator, _mappingData.Elements, records[index], info);
                }
            }

            int labelCount = labelSetting?.Count ?? 0;
            if (labelCount > 0)
            {
                // Index of the record for this page's first slot, negative on the first page when
                // slots are skipped. With 4 labels, start 3 and page 0 it is -3, so slots 0 to 2
                // stay empty and slot 3 gets record 0.
                int startIndex = pageIndex * labelCount - labelArgs.LabelStartPosition;

                switch (labelArgs.Orientation)
                {
                    case ExtractingOrientation.N:
                        for (int col = 0; col < labelSetting.HorizontalCount; col++)
                        {
                            for (int row = 0; row < labelSetting.VerticalCount; row++)
                            {
                                // With 3 rows per column, the slot at column 1 and row 0 takes
                                // startIndex + 3.
                                int index = startIndex + col * labelSetting.VerticalCount + row;
                                Extract(col, row, index);
                            }
                        }
                        break;

                    case ExtractingOrientation.Z:
                        for (int row = 0; row < labelSetting.VerticalCount; row++)
                        {
                            for (int col = 0; col < labelSetting.HorizontalCount; col++)
                            {
                                // With 2 labels per row, the slot at row 1 and column 0 takes
                                // startIndex + 2.
                                int index = startIndex + row * labelSetting.HorizontalCount + col;
                                Extract(col, row, index);
                            }
                        }
                        break;
                }
            }

            // Without a label setting or with a count of 0, nothing is written, but the result is
            // still built.
            return GetResult(manipulator, args);
        }

        public ExtractorResult ExtractFormRecord(IRootRecord record, CalculationContextInfo info, ExtractorArgs args = null)
        {
            var manipulator = new WorkbookManipulator(_templateWorkbook);
            ExtractRecord(manipulator, _mappingData.Elements, record, info);

            return GetResult(manipulator, args);
        }

        /// <summary>
        /// The paper size is replaced only for a non-custom size that PaperDefinitions knows and
        /// that the page setup does not match. An unknown size yields null, which is not false, so
        /// it is left alone.
        /// </summary>
        private ExtractorResult GetResult(WorkbookManipulator manipulator, ExtractorArgs args)
        {
            if (null == args)
            {
                args = new ExtractorArgs();
            }

            var book = manipulator.Workbook;
            book.CalculateFormula();

            int outputSheetIndex = _mappingData.OutputSheetIndex;
            if (args.AdjustPaperSize && outputSheetIndex < book.Worksheets.Count)
            {
                var pageSetup = book.Worksheets[outputSheetIndex].PageSetup;
                if (pageSetup.PaperSize != PaperSizeType.Custom)
                {
                    var paperDef = PaperDefinitions.Get(pageSetup.PaperSize);
                    if (paperDef?.EqualsPaperSize(pageSetup) == false)
                    {
                        pageSetup.CustomPaperSize(paperDef.WidthInch, paperDef.HeightInch);
                    }
                }
            }

            if (args.HideUnnecessarySheets)
            {
                manipulator.HideSheetsExcept(outputSheetIndex);
            }
            else if (outputSheetIndex < book.Worksheets.Count) // シートの非表示を行わない場合用の処理
            {
                book.Worksheets.ActiveSheetIndex = outputSheetIndex; // 最終的に表示されるシートをオリジナルと合わせる
            }

            return new ExtractorResult(book, outputSheetIndex);
        }

        /// <summary>
        /// Elements are handled in the position order set by the constructor; an unknown element
        /// type throws ArgumentOutOfRangeException.
        /// </summary>
        private void ExtractRecord(WorkbookManipulator manipulator, IMappingElement[] elements, IRecord record, CalculationContextInfo info)
        {
            if (null == elements)
            {
                return;
            }

            foreach (IMappingElement element in elements)
            {
                switch (element.ElementType)
                {
                    case MappingElementType.Group:
                        ExtractGroup(manipulator, (MappingGroup)element, record, info);
                        break;

                    case MappingElementType.Item:
                        ExtractItem(manipulator, (MappingItem)element, record, info);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        private void ExtractGroup(WorkbookManipulator manipulator, MappingGroup group, IRecord baseRecord, CalculationContextInfo info)
        {
            // The group's records come from the base record and are filtered, then sorted, before
            // any cells are written.
            var targetRecords = group.GetTargetRecords(baseRecord);
            var filteredRecords = FilterRecords(targetRecords, group.FilterCondition);
            var sortedRecords = SortRecords(filteredRecords, group.SortingFields);
            switch (group.RepetitionMethod)
            {
                case RepetitionMethod.InsertRows:
                    if (sortedRecords?.Length > 0)
                    {
                        // Without RepetitionMax the count is unlimited. For 3 records, the group
                        // is duplicated and the offset advanced after records 0 and 1, so record 2
                        // fills the original area and no spare copy is left.
                        int count = Math.Min(sortedRecords.Length, group.RepetitionMax ?? int.MaxValue);
                        for (int index = 0; index < count; index++)
                        {
                            bool isNotLastRecord = index < count - 1;

                            // 見出し、小計などの Groupでは
                            // RowInserting/RowInserted により行の挿入・追加が行われるから、
                            // ExtractRecord より先に行を準備する必要がある。

                            if (isNotLastRecord)
                            {
                                manipulator.DuplicateGroup(group);
                            }

                            IRecord rec = sortedRecords[index];

                            ExtractRecord(manipulator, group.Elements, rec, info);

                            if (isNotLastRecord)
                            {
                                manipulator.IncrementOffset(group);
                            }
                        }
                    }
                    else
                    {
                        // With no records, the group's area is deleted from the sheet.
                        manipulator.DeleteGroup(group);
                    }

                    break;

                case RepetitionMethod.LayoutFixed:
                    if (sortedRecords?.Length > 0)
                    {
                        // Without RepetitionMax, only one record is written. The offsets added for
                        // each record are summed and then undone, so the elements after the group
                        // resume at the group's original position. With no records, the group is
                        // left as in the template.
                        int num = Math.Min(sortedRecords.Length, group.RepetitionMax ?? 1);
                        AreaSize offsetSum = new AreaSize();
                        for (int i = 0; i < num; i++)
                        {
                            IRecord rec = sortedRecords[i];

                            ExtractRecord(manipulator, group.Elements, rec, info);

                            AreaSize offset = manipulator.IncrementOffset(group);
                            offsetSum.Add(offset);
                        }

                        manipulator.DecrementOffset(group.ElementRect.SheetIndex, offsetSum);
                    }

                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Null records or a null condition pass through unchanged; any record whose match result
        /// is anything other than false is kept.
        /// </summary>
        private IRecord[] FilterRecords(IRecord[] records, UiSupporting.ConditionFormula.ConditionBundle filterCondition)
        {
            if (null == records || null == filterCondition)
            {
                return records;
            }

            return records.Where(record => filterCondition.IsConditionMatch(record) != false).ToArray();
        }

        /// <summary>
        /// Zero or one record, or no sorting fields, returns the input unchanged. Otherwise the
        /// first record's table is used for all records, and the sorter returns the sorted array
        /// while the access lock is held.
        /// </summary>
        private IRecord[] SortRecords(IRecord[] records, SortingField[] sortingFields)
        {
            if (null == records || records.Length <= 1 || null == sortingFields || sortingFields.Length == 0)
            {
                return records;
            }

            using (Db.BeginAccessLock())
            {
                var sorter = new FieldSorter<IRecord>(records[0].GetTable(), sortingFields, records.Length, false);
                for (int index = 0; index < records.Length; index++)
                {
                    IRecord record = records[index];
                    sorter.SetRecord(index, record, record, 0);
                }

                return sorter.Sort();
            }
        }

        private void ExtractItem(WorkbookManipulator manipulator, MappingItem item, IRecord record, CalculationContextInfo info)
        {
            // The manipulator resolves the item's cells at the current offset, and ValueInfo
            // writes the record's values into them.
            var valueInfo = item.ValueInfo;
            var cells = manipulator.GetTargetCells(item);
            valueInfo.ExtractCellValues(cells, record, info);
        }

        /// <summary>
        /// OutputRecordNo is one-based: index 0 of 5 gives record 1 of 5.
        /// </summary>
        internal CalculationContextInfo GetContextInfo(int recordIndex, int recordCount)
        {
            return new CalculationContextInfo
            {
                TemplateName = _templateName,
                OutputRecordNo = recordIndex + 1,
                OutputRecordCount = recordCount,
            };
        }

        /// <summary>
        /// Reads from a copy, so the template is left untouched; the sheet index must exist in the
        /// book.
        /// </summary>
        public Worksheet GetTemplateSheet()
        {
            var workbook = WorkbookManipulator.CopyWorkbook(_templateWorkbook);
            return workbook.Worksheets[_mappingData.OutputSheetIndex];
        }

        /// <summary>
        /// Compares by row then column, or by column then row when rowSort is false, then by
        /// original index; the subtractions assume non-negative coordinates.
        /// </summary>
        private class SortKey : IComparable<SortKey>
        {
            private readonly int _pos1;
            private readonly int _pos2;
            private readonly int _index;

            public SortKey(IMappingElement element, int index, bool rowSort)
            {
                if (rowSort)
                {
                    _pos1 = element.ElementRect.Row;
                    _pos2 = element.ElementRect.Column;
                }
                else
                {
                    _pos1 = element.ElementRect.Column;
                    _pos2 = element.ElementRect.Row;
                }
                _index = index;
            }

            public int CompareTo(SortKey other)
            {
                if (_pos1 != other._pos1)
                {
                    return _pos1 - other._pos1;
                }

                if (_pos2 != other._pos2)
                {
                    return _pos2 - other._pos2;
                }

                return _index - other._index;
            }
        }
    }
}
