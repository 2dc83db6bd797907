using System;
using System.IO;
using System.Linq;
using Aspose.Cells;
using Microsoft.Win32;
using UiSupporting;
using UiSupporting.UiUtilities;

namespace Main.FileExchange.TableMaking
{
    /// <summary>
    /// Starts making a table (or a database) from a CSV/TSV file or an Excel file: picks the file,
    /// then opens the window that shows its contents, which leads on to TableConfirmWindow.
    /// </summary>
    public partial class TableMakingController
    {
        private const string CsvFilter = "CSV,TSVファイル (*.txt;*.csv;*.tab;*.tsv)|*.txt;*.csv;*.tab;*.tsv|すべてのファイル (*.*)|*.*";
        private const string ExcelFilter = "Excelファイル (*.xlsx;*.xls;*.xlsm)|*.xlsx;*.xls;*.xlsm|すべてのファイル (*.*)|*.*";

        private readonly UiGlobal _uiGlobal;

        public TableMakingController(UiGlobal uiGlobal)
        {
            _uiGlobal = uiGlobal;
        }

        public void StartFromCsvFile(WindowTransitionStack windowTransitionStack)
        {
            var path = SelectFile("テーブルを作成するCSV,TSVファイルの選択", CsvFilter);
            if (path != null)
                StartFromFile(windowTransitionStack, path);
        }

        public void StartFromExcelFile(WindowTransitionStack windowTransitionStack)
        {
            var path = SelectFile("テーブルを作成するExcelファイルの選択", ExcelFilter);
            if (path != null)
                StartFromFile(windowTransitionStack, path);
        }

        /// <summary>
        /// Opens the contents window for the file. A file that can't be read shows a message and
        /// opens nothing.
        /// </summary>
        public void StartFromFile(WindowTransitionStack windowTransitionStack, string path)
        {
            if (IsExcelFilePath(path))
            {
                Workbook workbook;
                try
                {
                    workbook = new Workbook(path, new LoadOptions(LoadFormat.Auto));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CellsException)
                {
                    _uiGlobal.ShowMessage("ファイルの読み込みに失敗しました。\n" + path);
                    return;
                }

                windowTransitionStack.OpenWindow(new ExcelRangeSettingWindow(_uiGlobal, path, workbook, windowTransitionStack));
                return;
            }

            // The window closes itself when the file can't be read; HasError tells so.
            var window = new CsvContentsWindow(_uiGlobal, path, windowTransitionStack);
            if (window.HasError)
                return;

            windowTransitionStack.OpenWindow(window);
        }

        private static string SelectFile(string title, string filter)
        {
            var dialog = new OpenFileDialog
            {
                Title = title,
                Filter = filter,
            };

            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
    }
}
