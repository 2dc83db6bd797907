/*
 * Holds a whole delimited text file in memory as rows of strings and exposes it through a row and
 * column cursor. Read pulls every record from TableFileReader's CSV reader and keeps the longest
 * record length as ColumnCount. Callers set CurrentRow and CurrentColumn before calling the
 * GetCell methods. SetupField treats row 0 as a header and infers the field's type from the
 * remaining rows of the current column.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CsvHelper;
using DataStructure;
using DataStructure.Util;
using Main.FileExchange.Import;

namespace Main.FileExchange.TableMaking
{
    internal class CsvExchangeTable : IExchangeTable
    {
        public enum Format
        {
            Csv,
            Tsv,
        }

        /// <summary>
        /// One array per record as read; the arrays can differ in length, so column access is
        /// bounds-checked per row.
        /// </summary>
        private readonly List<string[]> _lineList;

        private CsvExchangeTable(int columnCount, List<string[]> lineList)
        {
            ColumnCount = columnCount;
            _lineList = lineList;
        }

        /// <summary>
        /// Length of the longest record, e.g. records of 3, 5 and 4 fields give 5; 0 for an empty
        /// file.
        /// </summary>
        public int ColumnCount { get; }
        public int RowCount => _lineList.Count;

        /// <summary>
        /// Cursor read by the GetCell methods and SetupField; nothing range-checks it when it is
        /// set.
        /// </summary>
        public int CurrentColumn { get; set; }
        public int CurrentRow { get; set; }

        public static CsvExchangeTable Read(string path, Format format, Encoding encoding)
        {
            var lineList = new List<string[]>();
            var maxColumn = 0;

            using (var reader = TableFileReader.OpenCsvReader(path, GetImportFormat(format), encoding))
            {
                while(reader.Read())
                {
                    var items = reader.Context.Record;
                    maxColumn = Math.Max(maxColumn, items.Length);
                    lineList.Add(items);
                }
            }

            return new CsvExchangeTable(maxColumn, lineList);
        }

        private static ImportFormat GetImportFormat(Format format)
        {
            switch (format)
            {
                case Format.Csv:
                    return ImportFormat.Csv;
                case Format.Tsv:
                    return ImportFormat.Tsv;
                default:
                    // Thrown for any value outside the two defined enum members.
                    throw new ArgumentOutOfRangeException(nameof(format), format, null);
            }
        }

        public void SetupField(IField field)
        {
            var analyzer = new TextFormatAnalyzer();

            var col = CurrentColumn;
            // Starts at 1 to skip the header row; rows too short to reach this column contribute
            // nothing to the analysis.
            for (var row = 1; row < RowCount; row++)
            {
                var items = _lineList[row];
                if (col < items.Length)
                {
                    var text = items[col];
                    analyzer.AddText(text);
                }
            }

            analyzer.SetupField(field);
        }

        public string GetCellString()
        {
            // Returns null instead of throwing when the cursor lies outside the table or past the
            // end of a short row.
            if (CurrentRow < 0 || CurrentRow >= RowCount)
                return null;

            var items = _lineList[CurrentRow];

            if (CurrentColumn < 0 || CurrentColumn >= items.Length)
                return null;

            return items[CurrentColumn];
        }

        public double? GetCellDouble(IField field)
        {
            // A null cell or a failed parse gives null.
            return CellValueDefines.ParseToDouble(GetCellString(), out var value, field) ? value : (double?)null;
        }

        public DateTime? GetCellDateTime()
        {
            return DataUtility.Convert(GetCellString(), out var value) ? value : (DateTime?)null;
        }

        /// <summary>
        /// Nothing to release, because Read has already loaded the file in full and disposed its
        /// reader.
        /// </summary>
        public void Close()
        {
        }
    }
}
