using System;
using System.IO;
using System.Linq;

namespace Main.FileExchange.TableMaking
{
    /// <summary>
    /// Which files a table (or a database) can be made from; the start path asks this of a file
    /// given on the command line.
    /// </summary>
    public partial class TableMakingController
    {
        private static readonly string[] CsvExtensions = { ".csv", ".tsv", ".tab", ".txt" };
        private static readonly string[] ExcelExtensions = { ".xlsx", ".xls", ".xlsm" };

        /// <summary>
        /// Whether a table can be made from the file, judged by its extension.
        /// </summary>
        public static bool IsDbMakingFilePath(string path)
        {
            return IsCsvFilePath(path) || IsExcelFilePath(path);
        }

        private static bool IsCsvFilePath(string path) => HasExtension(path, CsvExtensions);

        private static bool IsExcelFilePath(string path) => HasExtension(path, ExcelExtensions);

        private static bool HasExtension(string path, string[] extensions)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            var ext = Path.GetExtension(path);
            return extensions.Any(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase));
        }
    }
}
