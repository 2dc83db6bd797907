/*
 * Wraps a private copy of a template workbook and expands mapping groups inside it. Groups are
 * repeated by inserting and copying rows or columns, or removed. Because each insert or delete
 * shifts everything after it, a per-sheet row and column offset is tracked, and cell lookups for
 * mapping items add that offset to the template position. IncrementOffset and DecrementOffset let
 * callers move the offset past a repetition and back. Static helpers create, load, copy and save
 * workbooks with the current UI culture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspose.Cells;
using Main.Output.Mapping;
using GridDesktop = Aspose.Cells.GridDesktop.GridDesktop;

namespace Main.Output
{
    /// <summary>
    /// 拡張ワークブックライブラリ。
    /// </summary>
    public class WorkbookManipulator
    {
        /// <summary>
        /// All workbooks loaded or created here share the current UI culture, which affects how
        /// culture-dependent values are interpreted.
        /// </summary>
        private static readonly LoadOptions WorkbookLoadOptions = new LoadOptions
        {
            CultureInfo = UiSupporting.UiDefs.CurrentUICulture,
        };
        public Workbook Workbook { get; }

        private readonly WorksheetProperty[] _sheetProperties;

        public WorkbookManipulator(Workbook templateWorkbook)
        {
            // The template itself is never modified; all edits go to this copy.
            Workbook = CopyWorkbook(templateWorkbook);
            // One offset record is created per sheet at construction, so indexes beyond the copy's
            // initial sheet count are treated as missing by the methods below.
            _sheetProperties = new WorksheetProperty[Workbook.Worksheets.Count];
            for (int i = 0; i < _sheetProperties.Length; i++)
            {
                _sheetProperties[i] = new WorksheetProperty();
            }
        }

        #region 新規のブック

        /// <summary>新規のブック</summary>
        public static Workbook NewWorkbook()
        {
            return new Workbook()
            {
                Settings =
                {
                    CultureInfo = WorkbookLoadOptions.CultureInfo,
                },
            };
        }

        #endregion 新規のブック

        #region ブック取得

        /// <summary>ブック取得</summary>
        public static Workbook GetWorkbook(byte[] workbookBytes)
        {
            return new Workbook(new MemoryStream(workbookBytes), WorkbookLoadOptions);
        }

        public static Workbook GetWorkbook(GridDesktop gridDesktop)
        {
            using (var stream = new MemoryStream())
            {
                // The grid is exported to xlsx in memory and then re-read through the byte-array
                // overload, so it gets the same load options.
                gridDesktop.ExportExcelFile(stream, Aspose.Cells.GridDesktop.FileFormatType.Xlsx);

                return GetWorkbook(stream.ToArray());
            }
        }

        /// <summary>ファイルを読み込んでブック取得</summary>
        public static Workbook ReadWorkbook(string path)
        {
            return new Workbook(path, WorkbookLoadOptions);
        }

        /// <summary>ブックコピー</summary>
        public static Workbook CopyWorkbook( Workbook workbook)
        {
            Workbook newWorkbook = NewWorkbook();
            // Copying into a fresh workbook keeps the new workbook's culture settings from
            // NewWorkbook.
            newWorkbook.Copy(workbook);

            for ( int i = 0, count = workbook.Worksheets.Count; i < count; i++)
            {
                PageSetup setup = workbook.Worksheets[i].PageSetup;
                // Sheets with a custom paper type have their width and height re-applied on the
                // copy from the source's page setup, index by index.
                if (setup.PaperSize == PaperSizeType.PaperCustom)
                {
                    newWorkbook.Worksheets[i].PageSetup.CustomPaperSize(setup.PaperWidth, setup.PaperHeight);
                }
            }

            return newWorkbook;
        }

        #endregion ブック取得


        #region ストリーム取得

        /// <summary>
        /// The returned stream is owned by the caller, who must dispose it.
        /// </summary>
        public static MemoryStream GetMemoryStream(Workbook workbook, bool containsMacro = false)
        {
            MemoryStream stream = new MemoryStream();
            SaveFormat saveFormat = WorkbookData.GetSaveFormat(containsMacro);
            workbook.Save(stream, saveFormat);

            return stream;
        }

        #endregion ストリーム取得


        #region オフセット

        /// <summary>オフセットを設定する。RepeatMethod=InsertRows で必要。</summary>
        /// <param name="offsetX"></param>
        /// <param name="offsetY"></param>
        public void SetOffset(int offsetX, int offsetY)
        {
            // Every sheet gets the same absolute offset, replacing any accumulated value.
            foreach (var property in _sheetProperties)
            {
                property.OffsetX = offsetX;
                property.OffsetY = offsetY;
            }
        }

        /// <summary>指定シートのセルを取得する</summary>
        /// <param name="sheetIndex"></param>
        /// <returns></returns>
        private Cells GetCells(int sheetIndex)
        {
            // A sheet index at or past the sheet count returns null, and callers treat that as
            // no-op.
            if (Workbook.Worksheets.Count <= sheetIndex) return null;

            Cells cells = Workbook.Worksheets[sheetIndex].Cells;
            return cells;
        }

        #endregion オフセット

        #region グループ展開・出力

        /// <summary>指定した範囲を纏って複製する</summary>
        /// <param name="group"></param>
        public void DuplicateGroup(MappingGroup group)
        {
            var elementRect = group.ElementRect;

            var cells = GetCells(elementRect.SheetIndex);
            if (cells == null) return;

            WorksheetProperty property = _sheetProperties[elementRect.SheetIndex];
            var size = group.RepetitionSize;

            var options = new InsertOptions
            {
                CopyFormatType = CopyFormatType.Clear
            };

            switch (group.RepeatOrientation)
            {
                case RepeatOrientation.Horizontal:
                    // The insertion point sits after the leading margin of the group's current,
                    // offset-shifted position. For example, column 3, OffsetX 2 and MarginBegin 1
                    // give 6, and a width of 5 with MarginSize 1 gives 4 columns per copy.
                    int newColumn = elementRect.Column + property.OffsetX + size.MarginBegin;
                    int templateWidth = elementRect.Width - size.MarginSize;

                    // The inserted blank columns push the original block right by templateWidth.
                    // It is then copied from newColumn + templateWidth back into the gap, leaving
                    // two identical blocks side by side. The offset is not changed here.
                    cells.InsertColumns(
                        newColumn, templateWidth);
                    cells.CopyColumns(cells, newColumn + templateWidth, newColumn, templateWidth);
                    break;

                case RepeatOrientation.Vertical:
                    int newRow = elementRect.Row + property.OffsetY + size.MarginBegin;
                    int templeteHeight = elementRect.Height - size.MarginSize;

                    // Rows are inserted with CopyFormatType.Clear, so the new rows carry no
                    // formatting until CopyRows fills them from the shifted original.
                    cells.InsertRows(newRow, templeteHeight, options);
                    cells.CopyRows(cells, newRow + templeteHeight, newRow, templeteHeight);
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// 指定した範囲を纏って加算したのち纏った範囲のサイズを返す
        /// 返した範囲のサイズは戻す場合にサイズを渡す
        /// </summary>
        /// <param name="group"></param>
        public AreaSize IncrementOffset(MappingGroup group)
        {
            AreaSize repeatSize = new AreaSize();

            var elementRect = group.ElementRect;

            // An out-of-range sheet returns a zero size, so a later DecrementOffset with it has no
            // effect.
            if (_sheetProperties.Length <= elementRect.SheetIndex) return repeatSize;

            WorksheetProperty property = _sheetProperties[elementRect.SheetIndex];
            var size = group.RepetitionSize;

            // InsertRows groups always advance by the whole group. Other methods divide by
            // RepetitionMax, which defaults to 1 when unset, and a RepetitionMax of 0 throws
            // DivideByZeroException.
            int repeatMax = (group.RepetitionMethod == RepetitionMethod.InsertRows)
                    ? 1
                    : group.RepetitionMax ?? 1;

            switch (group.RepeatOrientation)
            {
                case RepeatOrientation.Horizontal:
                    int goalWidth = elementRect.Width - size.MarginSize;

                    // Integer division drops any remainder. For example, a width of 10 with
                    // MarginSize 1 and RepetitionMax 3 advances by 9 / 3 = 3 columns.
                    repeatSize.Width = goalWidth / repeatMax;
                    property.OffsetX += repeatSize.Width;
                    break;

                case RepeatOrientation.Vertical:
                    int goalHeight = elementRect.Height - size.MarginSize;

                    repeatSize.Height = goalHeight / repeatMax;
                    property.OffsetY += repeatSize.Height;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            return repeatSize;
        }

        /// <summary>
        /// 指定した範囲のサイズを利用して減算する
        /// </summary>
        /// <param name="sheetIndex"></param>
        /// <param name="offsetSize"></param>
        public void DecrementOffset(int sheetIndex, AreaSize offsetSize)
        {
            // The size returned by IncrementOffset is meant to be passed back here, undoing
            // exactly that advance. An out-of-range index is ignored.
            if (_sheetProperties.Length <= sheetIndex) return;

            WorksheetProperty property = _sheetProperties[sheetIndex];
            property.OffsetX = property.OffsetX - offsetSize.Width;
            property.OffsetY = property.OffsetY - offsetSize.Height;
        }

        /// <summary>指定した範囲を纏って削除する</summary>
        /// <param name="group"></param>
        public void DeleteGroup(MappingGroup group)
        {
            var elementRect = group.ElementRect;

            var cells = GetCells(elementRect.SheetIndex);
            if (cells == null) return;

            WorksheetProperty property = _sheetProperties[elementRect.SheetIndex];

            switch (group.RepeatOrientation)
            {
                case RepeatOrientation.Horizontal:
                    // The whole group, margins included, is deleted at its offset position. The
                    // offset shrinks by the same amount so that later items stay aligned.
                    cells.DeleteColumns(elementRect.Column + property.OffsetX, elementRect.Width, false);
                    property.OffsetX -= elementRect.Width;
                    break;

                case RepeatOrientation.Vertical:
                    cells.DeleteRows(elementRect.Row + property.OffsetY, elementRect.Height);
                    property.OffsetY -= elementRect.Height;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public IEnumerable<Cell> GetTargetCells(MappingItem item)
        {
            Cells cells = GetCells(item.SheetIndex);
            if (cells == null) return new Cell[0];

            WorksheetProperty property = _sheetProperties[item.SheetIndex];

            // The item's template position is moved by the sheet's accumulated offset to find
            // where it now sits.
            int row = item.Row + property.OffsetY;
            int column = item.Column + property.OffsetX;

            return GetTargetCells(cells, row, column, item.ValueInfo.MultiValueInfo);
        }

        /// <summary>指定位置にある選択したセルを取得する</summary>
        /// <param name="cells"></param>
        /// <param name="row"></param>
        /// <param name="column"></param>
        /// <param name="multiValueInfo"></param>
        /// <returns></returns>
        private static IEnumerable<Cell> GetTargetCells(Cells cells, int row, int column, MappingMultiValueInfo multiValueInfo)
        {
            // Without multi-value info only the single cell is yielded. Otherwise CountMax cells
            // are yielded, stepping RepeatDistance each time; for example, (2, 4) with Horizontal,
            // distance 2 and CountMax 3 gives (2, 4), (2, 6), (2, 8).
            if (multiValueInfo == null)
            {
                yield return cells[row, column];
            }
            else
            {
                for (int i = 0; i < multiValueInfo.CountMax; i++)
                {
                    yield return cells[row, column];
                    // Because this iterator runs lazily, an unknown orientation throws only after
                    // the first cell has been consumed.
                    switch (multiValueInfo.RepeatOrientation)
                    {
                        case RepeatOrientation.Horizontal:
                            column += multiValueInfo.RepeatDistance;
                            break;

                        case RepeatOrientation.Vertical:
                            row += multiValueInfo.RepeatDistance;
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();

                    }
                }
            }
        }

        #endregion グループ展開・出力


        #region シート調整

        /// <summary>指定したシートのみ表示状態のままにしておいて、他のシートは見えなくする。</summary>
        /// <param name="sheetIndex"></param>
        public void HideSheetsExcept(int sheetIndex)
        {
            var worksheets = Workbook.Worksheets;
            int count = worksheets.Count;
            // An index past the end is clamped to the last sheet, so one sheet stays visible.
            // Sheets already hidden stay hidden, and the kept sheet's visibility is not set.
            int realSheetIndex = GetExistentSheetIndex(worksheets, sheetIndex);

            for (int i = 0; i < count; i++)
            {
                if (i == realSheetIndex) continue;

                worksheets[i].IsVisible = false;
            }
        }

        public static int GetExistentSheetIndex(WorksheetCollection worksheets, int sheetIndex)
        {
            var sheets = worksheets;
            // For example, index 5 in a 3-sheet book gives 2. Negative indexes pass through
            // unchanged.
            return Math.Min(sheetIndex, sheets.Count - 1);
        }

        #endregion シート調整

        #region 内部クラス

        /// <summary>シートごとに操作したオフセットを記憶する</summary>
        private class WorksheetProperty
        {
            /// <summary>
            /// These hold row and column shifts caused by earlier inserts and deletes on the sheet,
            /// in cells.
            /// </summary>
            public int OffsetX { get; set; }
            public int OffsetY { get; set; }
        }
        #endregion 内部クラス
    }
}
