using System;
using System.IO;
using System.Linq;
using System.Windows;
using Main.Data;
using Main.DbCreation;
using Main.DbPacking;
using Main.FileExchange.TableMaking;
using UiSupporting;

namespace Main
{
    /// <summary>
    /// Opens files dropped on the main window: a database (.ffdb), a pack file (.ffpd), or a CSV/Excel file to
    /// make a database from.
    /// </summary>
    public class FileOpener
    {
        private readonly UiGlobal _uiGlobal;
        private readonly MainWindow _mainWindow;

        public FileOpener(UiGlobal uiGlobal, MainWindow mainWindow)
        {
            _uiGlobal = uiGlobal;
            _mainWindow = mainWindow;
        }

        /// <summary>
        /// The dropped file paths that can be opened.
        /// </summary>
        public static string[] GetAvailablePaths(IDataObject data)
        {
            // The result is never null. An empty array means nothing can be opened.
            if (data == null || !data.GetDataPresent(DataFormats.FileDrop))
                return new string[0];

            // Drop data that is not a string array is treated as no files.
            var paths = data.GetData(DataFormats.FileDrop) as string[] ?? new string[0];
            return paths.Where(IsAvailablePath).ToArray();
        }

        public void Open(string path)
        {
            // The database and pack extensions are checked before the table-making ones. A path
            // matching none of them does nothing, and unlike IsAvailablePath this does not check
            // that the file exists.
            if (path.EndsWith(AppData.DbFileExt, StringComparison.OrdinalIgnoreCase))
            {
                _mainWindow.OpenDbFile(path);
            }
            else if (path.EndsWith(AppData.PackFileExt, StringComparison.OrdinalIgnoreCase))
            {
                new PackingRunner(_uiGlobal).Unpack(_mainWindow, path);
            }
            else if (TableMakingController.IsDbMakingFilePath(path))
            {
                new DbCreationManager(_uiGlobal, _mainWindow).StartFromFile(path, true);
            }
        }

        private static bool IsAvailablePath(string path)
        {
            // File.Exists is false for directories, so dropped folders are filtered out here.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return false;

            return path.EndsWith(AppData.DbFileExt, StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(AppData.PackFileExt, StringComparison.OrdinalIgnoreCase)
                || TableMakingController.IsDbMakingFilePath(path);
        }
    }
}
