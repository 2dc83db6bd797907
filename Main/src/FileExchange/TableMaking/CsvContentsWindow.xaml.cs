/*
 * Shows a delimited text file in a grid so the user can choose its delimiter and character
 * encoding before going on. The constructor detects the encoding, pre-selects CSV or TSV from the
 * detected format and does a first read. Only if that read succeeds are the radio handlers wired;
 * from then on, each button that becomes checked re-reads the file into _exchangeTable with the
 * current choices and redraws the grid. Access or display failures show a message and close the
 * window with HasError set. Next hands the last-read table to the confirmation window through the
 * shared transition stack.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using UiSupporting.UiUtilities;
using Aspose.Cells.GridDesktop;
using Main.FileExchange.Import;

namespace Main.FileExchange.TableMaking
{
    /// <summary>
    /// CsvContentsWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class CsvContentsWindow
    {
        private readonly UiSupporting.UiGlobal _uiGlobal;
        private readonly string _path;
        private readonly WindowTransitionStack _windowTransitionStack;
        /// <summary>
        /// Encoding detected at construction and used whenever the auto option is selected; it is
        /// UTF-8 if detection could not access the file.
        /// </summary>
        private readonly Encoding _autoEncoding;

        /// <summary>
        /// Replaced on every successful re-read, so Next always passes the table matching the
        /// current selections.
        /// </summary>
        private CsvExchangeTable _exchangeTable;

        /// <summary>
        /// Set only through ErrorClose, so a caller can tell a close caused by a read or display
        /// failure from a plain cancel.
        /// </summary>
        public bool HasError { get; private set; }

        public CsvContentsWindow(UiSupporting.UiGlobal uiGlobal, string path, WindowTransitionStack windowTransitionStack)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;
            _path = path;
            _windowTransitionStack = windowTransitionStack;

            // Detection runs first because both the format guess and the auto encoding option
            // depend on its result.
            _autoEncoding = GetFileEncoding(path);

            // With nothing to return to on the stack, the back button is hidden.
            if (!windowTransitionStack.CanBack)
                BackButton.Visibility = Visibility.Collapsed;

            // The format and encoding buttons are set before their Checked handlers are attached,
            // so these selections trigger no reads; the single initial read happens just below.
            SetFormatCheckBox(path, _autoEncoding);

            CodeAutoRadioButton.IsChecked = true;

            // If the first read fails, ErrorClose has already closed the window, so no handlers
            // are wired.
            if (!UpdateExchangeTable())
                return;

            SetupRadioButtons(
                FormatCsvRadioButton,
                FormatTsvRadioButton,
                CodeAutoRadioButton,
                CodeUtf8RadioButton,
                CodeShiftJisRadioButton);

            BackButton.Click += (s, e) => windowTransitionStack.Back();
            NextButton.Click += NextButtonClick;
            CancelButton.Click += (s, e) => Close();
        }

        private void ErrorClose()
        {
            HasError = true;
            Close();
        }

        /// <summary>
        /// Pre-selects the delimiter from TableFileReader's guess; any result other than TSV
        /// selects CSV.
        /// </summary>
        private void SetFormatCheckBox(string path, Encoding encoding)
        {
            try
            {
                var format = TableFileReader.GetFileFormat(path, encoding);
                switch (format)
                {
                    case ImportFormat.Csv:
                        FormatCsvRadioButton.IsChecked = true;
                        break;
                    case ImportFormat.Tsv:
                        FormatTsvRadioButton.IsChecked = true;
                        break;
                    default:
                        FormatCsvRadioButton.IsChecked = true;
                        break;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _uiGlobal.ShowMessage("ファイルにアクセス出来ません：" + path);
                ErrorClose();
            }
        }

        /// <summary>
        /// On an access error it shows a message, closes the window and still returns UTF-8 so the
        /// constructor can assign the field.
        /// </summary>
        private Encoding GetFileEncoding(string path)
        {
            try
            {
                return TableFileReader.GetFileEncoding(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _uiGlobal.ShowMessage("ファイルにアクセス出来ません：" + path);
                ErrorClose();
            }

            return Encoding.UTF8;
        }

        private void SetupRadioButtons(params System.Windows.Controls.RadioButton[] radioButtons)
        {
            foreach (var radioButton in radioButtons)
            {
                radioButton.SetupCheckBox();
                // Each button re-reads the file with the current format and encoding when it
                // becomes checked; the bool result is ignored because a failure has already closed
                // the window.
                radioButton.Checked += (s, e) => UpdateExchangeTable();
            }
        }

        /// <summary>
        /// Falls back to CSV when neither format button is checked.
        /// </summary>
        private CsvExchangeTable.Format GetFormat()
        {
            if (FormatCsvRadioButton.IsChecked == true)
                return CsvExchangeTable.Format.Csv;

            if (FormatTsvRadioButton.IsChecked == true)
                return CsvExchangeTable.Format.Tsv;

            return CsvExchangeTable.Format.Csv;
        }

        /// <summary>
        /// An explicit encoding choice overrides detection; the auto button, or no checked button,
        /// uses the encoding found at construction.
        /// </summary>
        private Encoding GetEncoding()
        {
            if (CodeShiftJisRadioButton.IsChecked == true)
                return Encoding.GetEncoding("Shift_JIS");

            if (CodeUtf8RadioButton.IsChecked == true)
                return Encoding.UTF8;

            return _autoEncoding;
        }

        /// <summary>
        /// Reads the file with the current selections, then rebuilds the grid as a single sheet
        /// named after the file. Returns false after showing a message and closing if the read
        /// throws an I/O or access error, or if filling the grid throws anything.
        /// </summary>
        private bool UpdateExchangeTable()
        {
            var format = GetFormat();
            var encoding = GetEncoding();

            try
            {
                _exchangeTable = CsvExchangeTable.Read(_path, format, encoding);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _uiGlobal.ShowMessage("ファイルの読み込みに失敗しました。\n" + _path);
                ErrorClose();
                return false;
            }

            var sheetName = GetSheetName(_path);
            var sheet = SetWorksheet(Desktop, sheetName);

            try
            {
                WriteData(_exchangeTable, sheet);
            }
            catch (Exception)
            {
                _uiGlobal.ShowMessage("ファイルの内容表示に失敗しました。\n" + _path);
                ErrorClose();
                return false;
            }

            // The sheet collection was just cleared and refilled, so its only sheet is made active
            // before redrawing.
            Desktop.ActiveSheetIndex = 0;
            Desktop.Refresh();

            return true;
        }

        /// <summary>
        /// Clears all sheets and adds one with the given name; if that throws, it clears again and
        /// adds a sheet with a fixed name instead.
        /// </summary>
        private static Worksheet SetWorksheet(GridDesktop desktop, string sheetName)
        {
            try
            {
                desktop.Worksheets.Clear();
                return desktop.Worksheets.Add(sheetName);
            }
            catch (Exception)
            {
                desktop.Worksheets.Clear();
                return desktop.Worksheets.Add("データ");
            }
        }

        /// <summary>
        /// Swaps ASCII square brackets for full-width ones, so "a[1].csv" becomes the sheet name
        /// "a［1］.csv".
        /// </summary>
        private static string GetSheetName(string path)
        {
            var fileName = Path.GetFileName(path);
            return fileName.Replace(']', '］').Replace('[', '［');
        }

        /// <summary>
        /// Sizes the sheet to the table's widest row and its row count, then moves the table's
        /// cursor over every cell; cells past the end of a short row come back as null from
        /// GetCellString.
        /// </summary>
        private static void WriteData(CsvExchangeTable exchangeTable, Worksheet sheet)
        {
            var columnCount = sheet.ColumnsCount = exchangeTable.ColumnCount;
            var rowCount = sheet.RowsCount = exchangeTable.RowCount;

            var cells = sheet.Cells;

            for (var row = 0; row < rowCount; row++)
            {
                exchangeTable.CurrentRow = row;

                for (var col = 0; col < columnCount; col++)
                {
                    exchangeTable.CurrentColumn = col;
                    var text = exchangeTable.GetCellString();
                    cells[row, col].PutValue(text);
                }
            }
        }

        private void NextButtonClick(object sender, RoutedEventArgs e)
        {
            // The table name is the file name without extension, e.g. "sales.csv" gives "sales".
            var tableName = Path.GetFileNameWithoutExtension(_path);

            var window = new TableConfirmWindow(_uiGlobal, _exchangeTable, tableName, _windowTransitionStack);
            _windowTransitionStack.OpenWindow(window);
        }
    }
}
