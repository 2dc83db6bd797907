/*
 * Runs a dialog where the user lays out a grid of labels on one worksheet and sees a live preview
 * on a GridDesktop control. The constructor fills the pickers, loads any given settings into the
 * controls, and wires every input change to UpdateDependentControls. That method reads the
 * controls into a new LabelSettingData, shows the total label count and calls UpdateDesktop.
 * UpdateDesktop first puts back the cell styles saved for the last preview, then saves and
 * repaints every cell the new layout covers. The OK button validates the data, stores it in
 * SettingData and closes with a true DialogResult.
 */
using Aspose.Cells.GridDesktop;
using Infragistics.Controls.Editors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using UiSupporting;
using UiSupporting.UiUtilities;
using Style = Aspose.Cells.GridDesktop.Style;

namespace Main.Output.Mapping
{
    /// <summary>
    /// LabelSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class LabelSettingWindow
    {
        #region フィールド

        /// <summary>
        /// Sets how many entries each start picker offers: columns A to T and rows 1 to 20. Column
        /// text is built as 'A' plus the index, so only single letters come out.
        /// </summary>
        private const int ComboItemCount = 20;

        private readonly UiGlobal _uiGlobal;

        /// <summary>
        /// Preview colours in System.Drawing form, because GridDesktop styles take these values.
        /// </summary>
        private static readonly System.Drawing.Color LabelBorderColor = System.Drawing.Color.CornflowerBlue;
        private static readonly System.Drawing.Color LabelBackColor = System.Drawing.Color.AliceBlue;

        /// <summary>
        /// WPF brushes built from the same RGB values as the preview colours, so WPF visuals can
        /// match the grid.
        /// </summary>
        public static Brush LabelBorderBrush = new SolidColorBrush(Color.FromRgb(LabelBorderColor.R, LabelBorderColor.G, LabelBorderColor.B));
        public static Brush LabelBackBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(LabelBackColor.R, LabelBackColor.G, LabelBackColor.B));

        #endregion

        #region プロパティ

        /// <summary>
        /// Stays null until OK is clicked with data that passes Validate.
        /// </summary>
        public LabelSettingData SettingData { get; private set; }

        #endregion

        #region Windowイベント

        public LabelSettingWindow(UiGlobal uiGlobal, LabelSettingData settingData, Aspose.Cells.Workbook workbook, int targetSheetIndex, int zoom)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;

            ControlUtility.SetupSelectComboEditor(StartColumnComboEditor);
            // The item value is the zero-based column index and the text is its letter, so index 2
            // shows as "C".
            StartColumnComboEditor.ItemsSource = Enumerable.Range(0, ComboItemCount)
                .Select(i => new UiSupporting.ComboEditor.ComboEditorItem<int>(i, $"{(char) ('A' + i)}"));

            ControlUtility.SetupSelectComboEditor(StartRowComboEditor);
            // The item value is zero-based but the text is one-based, so value 0 shows as "1".
            StartRowComboEditor.ItemsSource = Enumerable.Range(0, ComboItemCount)
                .Select(i => new UiSupporting.ComboEditor.ComboEditorItem<int>(i, $"{i + 1}"));

            // Typing the inputs as int lets GetInt's `as int?` read them; any other boxed type
            // would read as 0.
            LabelCountHorizontalInput.ValueType = typeof(int);
            LabelCountVerticalInput.ValueType = typeof(int);
            LabelSizeWidthInput.ValueType = typeof(int);
            LabelSizeHeightInput.ValueType = typeof(int);
            LabelSpacingHorizontalInput.ValueType = typeof(int);
            LabelSpacingVerticalInput.ValueType = typeof(int);
            
            // Hides the sheet tabs so that only the active target sheet is shown.
            Desktop.SheetsBarVisible = false;

            // The controls are filled before the change handlers below are attached, so loading
            // them runs one explicit refresh instead of one per control.
            if (settingData != null)
            {
                SetSettingData(settingData);
                UpdateDependentControls();
            }

            // The workbook is loaded into the grid only once the window has loaded.
            Loaded += (a, b) =>
            {
                Initialize(workbook, targetSheetIndex);
            };

            // Zoom and the extra rows and columns can only be applied after the grid reports that
            // its file load is done.
            Desktop.FinishLoadFile += (a, b) =>
            {
                FinishLoadFile(zoom);
            };

            StartColumnComboEditor.SelectionChanged += (a, b) => UpdateDependentControls();
            StartRowComboEditor.SelectionChanged += (a, b) => UpdateDependentControls();

            LabelCountHorizontalInput.ValueChanged += (a, b) => UpdateDependentControls();
            LabelCountVerticalInput.ValueChanged += (a, b) => UpdateDependentControls();

            LabelSizeWidthInput.ValueChanged += (a, b) => UpdateDependentControls();
            LabelSizeHeightInput.ValueChanged += (a, b) => UpdateDependentControls();

            LabelSpacingHorizontalInput.ValueChanged += (a, b) => UpdateDependentControls();
            LabelSpacingVerticalInput.ValueChanged += (a, b) => UpdateDependentControls();

            OkButton.Click += OkButtonClick;
        }

        /// <summary>
        /// GridDesktopで表示するシートとズーム情報を初期化する。
        /// </summary>
        /// <param name="workbook"></param>
        /// <param name="targetSheetIndex"></param>
        private void Initialize(Aspose.Cells.Workbook workbook, int targetSheetIndex)
        {
            using (var stream = WorkbookManipulator.GetMemoryStream(workbook))
            {
                Desktop.Clear();
                Desktop.ImportExcelFile(stream);
            }

            // The active sheet must be set before UpdateDesktop, because the preview draws on the
            // active worksheet.
            Desktop.ActiveSheetIndex = targetSheetIndex;

            var settingData = GetSettingData();
            UpdateDesktop(settingData);
        }

        /// <summary>
        /// Excelファイル読み込み完了時の設定。ズーム情報の読み込みを行う。
        /// </summary>
        /// <param name="zoom"></param>
        private void FinishLoadFile(int zoom)
        {
            Desktop.SetViewSheets();

            var sheetCount = Desktop.Worksheets.Count;
            const int AddColumns = 10;
            const int AddRows = 20;
            for (var sheet = 0; sheet < sheetCount; sheet++)
            {
                var ws = Desktop.Worksheets[sheet];
                // Adds room on every sheet so labels near the right and bottom edges can still be
                // drawn.
                ws.ColumnsCount += AddColumns; // ラベル罫線を別途引いてるため、列幅広げ
                ws.RowsCount += AddRows; // コメント位置として下段に貼り付ける仕様のため、下方向に広げて指示
            }

            // Applies the zoom passed to the constructor.
            ZoomPane.Setup(Desktop, zoom);
        }

        #endregion

        #region 設定

        private void UpdateDependentControls()
        {
            var settingData = GetSettingData();

            // For example, 3 across and 4 down gives "12". A zero or negative product leaves the
            // box empty.
            var labelCount = settingData.HorizontalCount * settingData.VerticalCount;
            LabelCountTotalTextBox.Text = labelCount > 0
                ? $"{labelCount}"
                : string.Empty;

            UpdateDesktop(settingData);
        }

        /// <summary>
        /// Holds each cell's style from before the preview, keyed by sheet, column and row. It is
        /// restored and emptied on every redraw, so previews never build up on the sheet.
        /// </summary>
        private readonly Dictionary<CellPositionKey, Style> _oldStyleDic = new Dictionary<CellPositionKey, Style>();

        private void RestoreStyles(Dictionary<CellPositionKey, Style> styleDic)
        {
            foreach (var pair in styleDic)
            {
                var key = pair.Key;
                var style = pair.Value;
                Desktop.Worksheets[key.Sheet].Cells[key.Row, key.Column].SetStyle(style);
            }

            styleDic.Clear();
        }

        private void UpdateDesktop(LabelSettingData settingData)
        {
            // Bad input returns early and leaves the last preview on screen, without restoring any
            // styles.
            if (settingData.BaseColumn < 0 || settingData.BaseRow < 0
                || settingData.Width <= 0 || settingData.Height <= 0
                || settingData.Count <= 0)
            {
                return;
            }

            // Puts back the original styles of the last layout before the new one is drawn.
            RestoreStyles(_oldStyleDic);

            var sheet = Desktop.GetActiveWorksheet();

            // ラベル外枠描画は、そのセルに設定した枠線を消さないように2周する
            for (var loop = 0; loop < 2; loop++)
            {
                // Pass one only saves styles and pass two paints. Because every original is saved
                // before any painting, a cell covered by two labels is saved unpainted.
                var store = loop == 0;
                for (var y = 0; y < settingData.VerticalCount; y++)
                {
                    // Each label row starts VerticalUnits rows below the one before. With BaseRow
                    // 2 and VerticalUnits 5, the rows start at 2, 7 and 12.
                    var startY = settingData.BaseRow + (y * settingData.VerticalUnits);
                    for (var x = 0; x < settingData.HorizontalCount; x++)
                    {
                        var startX = settingData.BaseColumn + (x * settingData.HorizontalUnits);
                        DrawOneLabel(sheet, startX, startY, settingData.Width, settingData.Height, _oldStyleDic, store);
                    }
                }
            }

            Desktop.Refresh();
        }

        private static void DrawOneLabel(
            Worksheet sheet, int startX, int startY, int width, int height,
            Dictionary<CellPositionKey, Style> styleDic, bool store)
        {
            var cells = sheet.Cells;

            // 右下のセルを取得
            int endX = startX + width - 1;
            int endY = startY + height - 1;

            for (int y = startY; y <= endY; y++)
            {
                for (int x = startX; x <= endX; x++)
                {
                    // Grid cells are indexed as row first, then column.
                    var cell = cells[y, x];
                    var style = cell.GetStyle();
                    if (store)
                    {
                        var cellPos = new CellPositionKey(sheet.Index, x, y);
                        // Only the first saved style for a cell is kept, so a later visit cannot
                        // overwrite the original.
                        if (styleDic.ContainsKey(cellPos) == false)
                        {
                            // Cloning keeps the saved style apart from the style object painted in
                            // the second pass.
                            styleDic[cellPos] = style.Clone();
                        }
                        continue;
                    }

                    // Each side gets a thin line only on the label's outer edge. Inner edges are
                    // set to None, which hides existing inner borders until RestoreStyles runs.
                    SetLabelLine(style, BorderType.LeftBorder, x == startX); // 左
                    SetLabelLine(style, BorderType.TopBorder, y == startY); // 上
                    SetLabelLine(style, BorderType.RightBorder, x == endX); // 右
                    SetLabelLine(style, BorderType.BottomBorder, y == endY); // 下

                    style.Pattern = GridBackgroundType.Solid;
                    style.ForegroundColor = LabelBackColor;

                    cell.SetStyle(style);
                }
            }
        }

        private static void SetLabelLine(Style style, BorderType borderType, bool isBorder)
        {
            style.SetBorderLine(borderType, isBorder ? BorderLineType.Thin : BorderLineType.None);
            // The colour is set even when the line is None, so every side gets the label colour.
            style.SetBorderColor(borderType, LabelBorderColor);
        }

        private void SetSettingData(LabelSettingData settingData)
        {
            // Leaves the controls unchanged when there is no data.
            if (settingData == null)
            {
                return;
            }

            StartColumnComboEditor.SelectedValue = settingData.BaseColumn;
            StartRowComboEditor.SelectedValue = settingData.BaseRow;

            LabelCountHorizontalInput.Value = settingData.HorizontalCount;
            LabelCountVerticalInput.Value = settingData.VerticalCount;

            LabelSizeWidthInput.Value = settingData.Width;
            LabelSizeHeightInput.Value = settingData.Height;

            LabelSpacingHorizontalInput.Value = settingData.HorizontalSpacing;
            LabelSpacingVerticalInput.Value = settingData.VerticalSpacing;
        }

        private LabelSettingData GetSettingData()
        {
            return new LabelSettingData
            {
                BaseColumn = GetInt(StartColumnComboEditor),
                BaseRow = GetInt(StartRowComboEditor),
                HorizontalCount = GetInt(LabelCountHorizontalInput),
                VerticalCount = GetInt(LabelCountVerticalInput),
                Width = GetInt(LabelSizeWidthInput),
                Height = GetInt(LabelSizeHeightInput),
                HorizontalSpacing = GetInt(LabelSpacingHorizontalInput),
                VerticalSpacing = GetInt(LabelSpacingVerticalInput),
            };
        }

        private static int GetInt(XamComboEditor comboEditor)
        {
            // An empty selection reads as 0, which is column A or row 1 and passes UpdateDesktop's
            // check.
            return comboEditor.SelectedValue as int? ?? 0;
        }

        private static int GetInt(ValueInput input)
        {
            // An empty or non-int value reads as 0, which blocks the preview for counts and sizes.
            return input.Value as int? ?? 0;
        }

        #endregion

        #region 編集

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            var settingData = GetSettingData();
            try
            {
                // Validate reports bad input through InvalidOperationException. Its message is
                // shown and the dialog stays open.
                settingData.Validate();
            }
            catch (InvalidOperationException ex)
            {
                _uiGlobal.ShowMessage(ex.Message);
                return;
            }

            // SettingData is set only after validation passes, just before the dialog closes with
            // a true result.
            SettingData = settingData;
            DialogResult = true;
            Close();
        }

        #endregion
    }
}
