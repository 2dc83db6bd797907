/*
 * Reads the head of a delimited text file to present its columns for import, each with its
 * first-row text and a few sample values. Setup stores the path, format and character code. When
 * any of them differs from the last successful call, it resolves Auto format and encoding and
 * parses the file with CsvHelper into Columns. GetItems stops once every column has
 * ColumnDataCheckMax non-empty samples or after CheckRecordMax records. The static helpers detect
 * encoding from leading bytes, detect a delimiter from leading lines, and open a configured
 * CsvReader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CsvHelper;
using UtilitiesLib.Basic;
using UtilitiesLib.Collections;
using UtilitiesLib.IO;

namespace Main.FileExchange.Import
{
    public class TableFileReader
    {
        private const int ColumnDataCheckMax = 10;
        private const int CheckRecordMax = 1000;

        private ImportFormat _format;
        private ImportCharCode _charCode;

        /// <summary>実際のパス</summary>
        public string? ActualPath { get; private set; }

        /// <summary>実際に解釈した形式</summary>
        public ImportFormat ActualFormat { get; private set; }

        /// <summary>実際の文字コード</summary>
        public Encoding ActualEncoding { get; private set; }

        public enum Result
        {
            /// <summary>変更された</summary>
            Changed,

            /// <summary>変更されていない</summary>
            NotChanged,

            /// <summary>ファイルが見つからない</summary>
            FileNotFound,

            /// <summary>エラー</summary>
            Error
        }

        public ColumnItemData[] Columns => _columns;
        private ColumnItemData[] _columns = new ColumnItemData[0];

        public Result Setup(string path, ImportFormat format, ImportCharCode charCode, ref string? errorDetail)
        {
            // Repeating the last successful settings skips rereading; after FileNotFound or Error,
            // ActualPath is null, so the next call rereads.
            if (ActualPath == path && _format == format && _charCode == charCode) {
                return Result.NotChanged;
            }
            if (!File.Exists(path)) {
                ActualPath = null;
                return Result.FileNotFound;
            }
            // The new settings are stored before reading so GetFormat and GetEncoding can use
            // them.
            ActualPath = path;
            _format = format;
            _charCode = charCode;
            try {
                UpdateColumns();
                return Result.Changed;
            } catch (IOException exception) {
                errorDetail = exception.Message;
            } catch (UnauthorizedAccessException exception) {
                errorDetail = exception.Message;
            } catch {
                ActualPath = null;
                throw;
            }
            // Only I/O and access errors are returned as Error; any other exception escapes after
            // ActualPath is reset.
            ActualPath = null;
            return Result.Error;
        }

        private void UpdateColumns()
        {
            // Columns are emptied first so a read that throws leaves no stale columns behind.
            _columns = new ColumnItemData[0];
            ActualFormat = GetFormat();
            ActualEncoding = GetEncoding();
            var itemsList = new FlexibleList<List<string>>(() => new List<string>());
            var firstItems = GetItems(ActualPath!, ActualFormat, ActualEncoding, itemsList);
            // Column count is the widest row seen: a three-item first row and a five-item later
            // row give five columns, the last two with empty first-row text via Item.
            _columns = itemsList.Select((list, i) => new ColumnItemData(i, Item(firstItems, i), list)).ToArray();
        }

        private static string Item(string[] items, int i)
        {
            if (i >= items.Length) {
                return string.Empty;
            }
            return items[i];
        }

        /// <summary>先頭から最大で指定行数、行を取り出す</summary>
        private static string[] GetItems(string path, ImportFormat format, Encoding encoding, FlexibleList<List<string>> itemsList)
        {
            var remaining = 0;
            var readRecords = 0;
            var firstItems = ConstData.EmptyStrings;
            using (var reader = OpenCsvReader(path, format, encoding)) {
                // The post-increment allows at most CheckRecordMax reads, and readRecords is 1 on
                // the first row.
                while (readRecords++ < CheckRecordMax && reader.Read()) {
                    var items = reader.Context.Record;
                    if (readRecords == 1) {
                        firstItems = items;
                    }
                    // remaining counts columns still short of samples: each newly seen column adds
                    // one, and each column that reaches ColumnDataCheckMax subtracts one.
                    var difference = items.Length - itemsList.Count;
                    if (difference > 0) {
                        remaining += difference;
                        itemsList.SetCount(items.Length, false);
                    }
                    for (var i = 0; i < items.Length; i++) {
                        var item = items[i];
                        // Empty cells are not sampled, so a sparse column keeps the loop running
                        // until it fills or the record limit is hit.
                        if (!string.IsNullOrEmpty(item)) {
                            var list = itemsList[i];
                            if (list.Count < ColumnDataCheckMax) {
                                list.Add(item);
                                if (list.Count >= ColumnDataCheckMax) {
                                    remaining--;
                                }
                            }
                        }
                    }
                    if (remaining <= 0) {
                        break;
                    }
                }
            }
            return firstItems;
        }

        public static CsvReader OpenCsvReader(string path, ImportFormat format, Encoding encoding)
        {
            var reader = new CsvReader(new StreamReader(path, encoding));
            switch (format) {
            // TSV only changes the delimiter and then shares the CSV settings; Auto keeps the
            // library's default delimiter with the same settings, and from UpdateColumns it never
            // arrives here because GetFormat has already resolved it.
            case ImportFormat.Tsv:
                reader.Configuration.Delimiter = "\t";
                goto case ImportFormat.Auto;
            // ReSharper disable once RedundantCaseLabel
            case ImportFormat.Auto:
            case ImportFormat.Csv:
                reader.Configuration.Encoding = encoding;
                // Every row, the first included, is read as data; the first row only labels the
                // columns.
                reader.Configuration.HasHeaderRecord = false;
                reader.Configuration.AllowComments = false;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(format), format, null);
            }
            return reader;
        }

        private ImportFormat GetFormat()
        {
            // Auto is resolved by extension: .csv gives CSV; .txt, .tab and .tsv give TSV;
            // anything else, or a path GetExtension rejects, falls back to CSV.
            if (_format != ImportFormat.Auto) {
                return _format;
            }
            try {
                var extension = Path.GetExtension(ActualPath!);
                switch (extension?.ToLower()) {
                case ".csv":
                    return ImportFormat.Csv;
                case ".txt":
                case ".tab":
                case ".tsv":
                    return ImportFormat.Tsv;
                }
            } catch (ArgumentException) {
                // 無視
            }
            // 判断できなかった場合はCSVとする
            return ImportFormat.Csv;
        }

        private Encoding GetEncoding()
        {
            switch (_charCode) {
            case ImportCharCode.Auto:
                return GetFileEncoding(ActualPath!);
            case ImportCharCode.Utf8:
                return Encoding.UTF8;
            case ImportCharCode.ShiftJis:
                return Encoding.GetEncoding("Shift_JIS");
            default:
                return Encoding.UTF8;
            }
        }

        public static Encoding GetFileEncoding(string path)
        {
            using (var stream = File.OpenRead(path)) {
                // At most the first mebibyte is examined, and a single Read may return fewer
                // bytes; an empty file falls through to UTF-8.
                var buffer = new byte[1024 * 1024];
                int n = stream.Read(buffer, 0, buffer.Length);
                if (n > 0) {
                    var encoding = TextUtility.GetCode(buffer, n);
                    if (encoding != null) {
                        return encoding;
                    }
                }
            }
            // 判断できなかった場合はUTF-8とする
            return Encoding.UTF8;
        }

        /// <summary>
        /// Scans up to 100 lines and decides on the first line that holds only tabs or only commas,
        /// skipping lines with both or neither. An empty file gives CSV, while a file with no
        /// deciding line gives TSV, e.g. a single line containing both a comma and a tab.
        /// </summary>
        public static ImportFormat GetFileFormat(string path, Encoding encoding)
        {
            using (var reader = FileUtility.OpenTextReader(path, encoding)) {
                for (var i = 0; i < 100; ++i) {
                    var line = reader.ReadLine();
                    if (line == null) {
                        if (i == 0) {
                            return ImportFormat.Csv; // どちらでも判定できなければCSV
                        }
                        break;
                    }
                    var hasTab = line.Contains('\t');
                    var hasComma = line.Contains(',');
                    if (hasTab && !hasComma) {
                        return ImportFormat.Tsv;
                    }
                    if (!hasTab && hasComma) {
                        return ImportFormat.Csv;
                    }
                }
                return ImportFormat.Tsv; // どちらともわからないならTSV
            }
        }
    }
}
