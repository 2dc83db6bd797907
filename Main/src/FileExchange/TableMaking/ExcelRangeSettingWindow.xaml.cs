/*
 * Shows a copy of the workbook in a grid so the user can mark the rectangular cell range to
 * import, then opens the next window for that range. Once the grid has finished calculating, every
 * cell style is saved in a snapshot, a range is guessed by ExcelTableRangeAnalyzer and
 * highlighted, and only then are the mouse handlers attached. The range is kept in _startPosition
 * and _endPosition, and each redraw first restores the saved styles over the old range and then
 * paints the new one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using Aspose.Cells;
using Aspose.Cells.GridDesktop;
using UiSupporting;
using BorderType = Aspose.Cells.GridDesktop.BorderType;
using Style = Aspose.Cells.GridDesktop.Style;
using UiUtilities = UiSupporting.UiUtilities;

namespace Main.FileExchange.TableMaking {
    public partial class ExcelRangeSettingWindow {
        #region ■ 内部定数

        /// <summary>
        /// Number of extra grid columns and rows added to every sheet once the file has loaded.
        /// </summary>
        private const int AddColumns = 1;
        private const int AddRows = 2;
        /// <summary>
        /// Cells in the range are filled with this colour in a Gray25 pattern, and only the outer
        /// edge of the range gets the border colour below.
        /// </summary>
        private static readonly Color SelectionBackColor = Color.FromArgb(255, 240, 200);
        private static readonly Color SelectionBorderColor = Color.FromArgb(255, 128, 0);

        #endregion

        #region ■ 列挙型

        /// <summary>
        /// In None, the next mouse-down starts a new range; in EndSelecting, mouse moves drag the
        /// range end until a mouse-up ends the selection.
        /// </summary>
        private enum Mode {
            None,
            EndSelecting,
        }

        #endregion

        #region ■ インスタンス変数

        private readonly UiGlobal _uiGlobal;
        private readonly string _path;
        private readonly Workbook _workbook;
        private readonly UiUtilities.WindowTransitionStack _windowTransitionStack;

        /// <summary>
        /// Created in DesktopFinishCalculate and null until then, which is why the clear paths use
        /// null-conditional calls.
        /// </summary>
        private GridCellStyleHolder _cellStyleHolder;
        private Mode _mode;
        /// <summary>
        /// Set once the drag reaches a cell other than the start, or after a first mouse-up on the
        /// start cell; the mouse-up that finds it set ends the selection.
        /// </summary>
        private bool _canEndRangeSelection;
        /// <summary>
        /// Both are null when nothing is selected; they may be any two opposite corners, because
        /// GetRange normalises them.
        /// </summary>
        private CellPosition _startPosition;
        private CellPosition _endPosition;

        #endregion

        #region ■ コンストラクター

        public ExcelRangeSettingWindow(UiGlobal uiGlobal, string path, Workbook workbook, UiUtilities.WindowTransitionStack windowTransitionStack) {
            InitializeComponent();

            _uiGlobal = uiGlobal;
            _path = path;
            _workbook = workbook;
            _windowTransitionStack = windowTransitionStack;
            if (!windowTransitionStack.CanBack) {
                BackButton.Visibility = Visibility.Collapsed;
            }

            Loaded += (a, b) => Initialize(workbook);

            Desktop.FinishLoadFile += DesktopFinishLoadFile;
            Desktop.FinishCalculate += DesktopFinishCalculate;
            Desktop.SelectedSheetIndexChanged += DesktopSelectedSheetIndexChanged;
            ClearButton.Click += ClearButtonClick;
            BackButton.Click += (a, b) => windowTransitionStack.Back();
            NextButton.Click += NextButtonClick;
            CancelButton.Click += (a, b) => Close();
            // The window owns the workbook it is given and disposes it when the window closes.
            Closed += (a, b) => workbook.Dispose();
        }

        private void Initialize(Workbook workbook) {
            // The grid is filled from a serialized copy, so highlighting changes only grid styles
            // and leaves _workbook unchanged for NextButtonClick.
            using (var stream = Output.WorkbookManipulator.GetMemoryStream(workbook, false)) {
                Desktop.ImportExcelFile(stream);
            }
        }

        #endregion

        #region ■ メソッド

        /// <summary>
        /// Shows the normalised range as the sheet name and the names of its corner cells, e.g.
        /// "Sheet1 : B2 - D5", and empties the box when either end is missing.
        /// </summary>
        private void UpdateRangeText() {
            if (_startPosition == null || _endPosition == null) {
                RangeTextBox.Text = "";
                return;
            }

            var sheet = _startPosition.Sheet;
            var (startCol, endCol, startRow, endRow) = GetRange(_startPosition, _endPosition);
            var start = sheet.Cells[startRow, startCol];
            var end = sheet.Cells[endRow, endCol];
            RangeTextBox.Text = sheet.Name + " : " + start.Name + " - " + end.Name;
        }

        /// <summary>
        /// Changing sheets abandons a drag in progress, but the highlight and the stored range
        /// stay.
        /// </summary>
        private void DesktopSelectedSheetIndexChanged(object sender, EventArgs e) {
            _canEndRangeSelection = false;
            _mode = Mode.None;
        }

        private void ClearButtonClick(object sender, RoutedEventArgs e) {
            ClearRangeSelection(allCells: true);
        }

        /// <summary>
        /// With allCells, every saved style on every sheet is restored; otherwise only the cells of
        /// the current range are restored. In both cases the range is then forgotten and the
        /// selection state is reset.
        /// </summary>
        private void ClearRangeSelection(bool allCells = false) {
            if (allCells) {
                _cellStyleHolder?.ClearAllCells(Desktop.Worksheets);
            } else {
                _cellStyleHolder?.CopyTo(_startPosition, _endPosition);
            }

            _startPosition = _endPosition = null;
            Desktop.Refresh();
            UpdateRangeText();
            _canEndRangeSelection = false;
            _mode = Mode.None;
        }

        /// <summary>
        /// The handler unsubscribes itself, so the sheets grow only once.
        /// </summary>
        private void DesktopFinishLoadFile(object sender, WorkBookEvents args) {
            Desktop.FinishLoadFile -= DesktopFinishLoadFile;

            var sheetsCount = Desktop.Worksheets.Count;
            for (var idx = 0; idx < sheetsCount; idx++) {
                var sheet = Desktop.Worksheets[idx];
                sheet.ColumnsCount = sheet.ColumnsCount + AddColumns;
                sheet.RowsCount = sheet.RowsCount + AddRows;
            }
        }

        private void DesktopFinishCalculate(object sender, WorkBookEvents args) {
            Desktop.FinishCalculate -= DesktopFinishCalculate;
            // The snapshot is taken after the sheets were enlarged and is sized to each sheet's
            // row and column counts at this moment.
            _cellStyleHolder = new GridCellStyleHolder(Desktop.Worksheets);

            SelectRangeAuto();
            Desktop.Refresh();

            Desktop.MouseDown += DesktopMouseDown;
            Desktop.MouseUp += DesktopMouseUp;
            Desktop.MouseMove += DesktopMouseMove;
        }

        private void SelectRangeAuto() {
            var analyzer = new ExcelTableRangeAnalyzer(_workbook);
            // The analyzer reads _workbook, while the result is applied to Desktop.Worksheets by
            // the same sheet index. If the analyzer finds nothing, the window starts with no range
            // selected.
            var result = analyzer.Analyze(_workbook.Worksheets.ActiveSheetIndex);
            if (result != null) {
                var sheet = Desktop.Worksheets[result.SheetIndex];
                _startPosition = new CellPosition(sheet, new CellLocation(result.StartRow, result.StartCol));
                _endPosition = new CellPosition(sheet, new CellLocation(result.EndRow, result.EndCol));
                DrawArea(_startPosition, _endPosition);
                Desktop.Refresh();
                UpdateRangeText();
            }
        }

        /// <summary>
        /// A press outside any cell is ignored. In None, a press restores the old range and starts
        /// a one-cell range at the pressed cell. In EndSelecting it does nothing, so the end of the
        /// range is set by the mouse-up.
        /// </summary>
        private void DesktopMouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
            var pos = CellPosition.Get(Desktop, e.Location);
            if (pos == null) return;

            switch (_mode) {
                case Mode.None:
                    _cellStyleHolder.CopyTo(_startPosition, _endPosition);
                    _startPosition = _endPosition = pos;
                    DrawArea(_startPosition, _endPosition);
                    Desktop.Refresh();
                    UpdateRangeText();
                    _mode = Mode.EndSelecting;
                    _canEndRangeSelection = false;
                    break;
                case Mode.EndSelecting:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// A selection ends in one of two ways. Press, drag to another cell and release: the flag
        /// is already true, so this release ends it. Or click once on a cell: this release sets the
        /// flag, the mouse moves, and the release after the next ignored press ends it.
        /// </summary>
        private void DesktopMouseUp(object sender, System.Windows.Forms.MouseEventArgs e) {
            var pos = CellPosition.Get(Desktop, e.Location);
            if (pos == null) return;

            switch (_mode) {
                case Mode.None:
                    break;
                case Mode.EndSelecting:
                    if (_canEndRangeSelection) {
                        _canEndRangeSelection = false;
                        _mode = Mode.None;
                    } else {
                        _canEndRangeSelection = true;
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void DesktopMouseMove(object sender, System.Windows.Forms.MouseEventArgs e) {
            var pos = CellPosition.Get(Desktop, e.Location);
            if (pos == null) return;

            switch (_mode) {
                case Mode.None:
                    break;
                case Mode.EndSelecting:
                    // The previous range is restored before the new one is drawn, so shrinking the
                    // range leaves no old highlight behind.
                    _cellStyleHolder.CopyTo(_startPosition, _endPosition);
                    _endPosition = pos;
                    DrawArea(_startPosition, _endPosition);
                    Desktop.Refresh();
                    UpdateRangeText();
                    // Moving back to the start cell does not clear the flag.
                    if (!pos.Equals(_startPosition)) {
                        _canEndRangeSelection = true;
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Changes only cell styles, so callers must call Refresh. Every cell gets the fill, and
        /// edge cells also get medium borders on their outer sides; a one-cell range gets all four.
        /// </summary>
        private static void DrawArea(CellPosition pos1, CellPosition pos2) {
            if (pos1 == null || pos2 == null) return;

            var (startCol, endCol, startRow, endRow) = GetRange(pos1, pos2);
            var sheet = pos1.Sheet;
            for (var rowIdx = startRow; rowIdx <= endRow; rowIdx++) {
                for (var colIdx = startCol; colIdx <= endCol; colIdx++) {
                    var cell = sheet.Cells[rowIdx, colIdx];
                    var style = cell.Style;
                    style.Pattern = GridBackgroundType.Gray25;
                    style.ForegroundColor = SelectionBackColor;
                    if (colIdx == startCol) SetBorder(style, BorderType.LeftBorder);
                    if (colIdx == endCol) SetBorder(style, BorderType.RightBorder);
                    if (rowIdx == startRow) SetBorder(style, BorderType.TopBorder);
                    if (rowIdx == endRow) SetBorder(style, BorderType.BottomBorder);
                    cell.SetStyle(style);
                }
            }
        }

        private static void SetBorder(Style style, BorderType borderType) {
            style.SetBorderLine(borderType, BorderLineType.Medium);
            style.SetBorderColor(borderType, SelectionBorderColor);
        }

        /// <summary>
        /// Returns columns first, then rows. For example, (row 5, col 3) and (row 1, col 1) give
        /// (1, 3, 1, 5).
        /// </summary>
        private static (int startCol, int endCol, int startRow, int endRow) GetRange(CellPosition pos1, CellPosition pos2) {
            var startCol = Math.Min(pos1.Location.Column, pos2.Location.Column);
            var endCol = Math.Max(pos1.Location.Column, pos2.Location.Column);
            var startRow = Math.Min(pos1.Location.Row, pos2.Location.Row);
            var endRow = Math.Max(pos1.Location.Row, pos2.Location.Row);
            return (startCol, endCol, startRow, endRow);
        }

        private void NextButtonClick(object sender, RoutedEventArgs e) {
            if (_startPosition == null || _endPosition == null) {
                _uiGlobal.ShowMessage("取り込む範囲を指定して下さい。", Title, MessageBoxButton.OK);
                return;
            }

            var (startCol, endCol, startRow, endRow) = GetRange(_startPosition, _endPosition);
            // Width and height count inclusively: the range B2:D5 gives startCol 1, startRow 1, 3
            // columns and 4 rows. The grid sheet's Index picks the matching sheet of _workbook.
            var table = new ExcelExchangeTable(_workbook.Worksheets[_startPosition.Sheet.Index], startCol, startRow, endCol - startCol + 1, endRow - startRow + 1);
            var name = System.IO.Path.GetFileNameWithoutExtension(_path);
            var window = new TableConfirmWindow(_uiGlobal, table, name, _windowTransitionStack);
            _windowTransitionStack.OpenWindow(window);
        }

        #endregion
    }
}
