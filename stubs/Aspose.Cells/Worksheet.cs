// Stand-in for Aspose.Cells (a paid package that is not used), written from its callers in Main:
// sheets, cells, values, ranges, merges and comments over a ClosedXML worksheet. Rows and columns are 0-based.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using ExcelNumberFormat;

namespace Aspose.Cells
{
    public class Worksheet
    {
        internal IXLWorksheet XLSheet { get; }

        internal Workbook Workbook { get; }

        internal Worksheet(Workbook workbook, IXLWorksheet sheet)
        {
            Workbook = workbook;
            XLSheet = sheet;
            Cells = new Cells(this);
            Comments = new CommentCollection(this);
            PageSetup = new PageSetup(sheet.PageSetup);
        }

        public Cells Cells { get; }

        public CommentCollection Comments { get; }

        public PageSetup PageSetup { get; }

        public string Name => XLSheet.Name;

        public int Index => XLSheet.Position - 1;

        public bool IsVisible
        {
            get => XLSheet.Visibility == XLWorksheetVisibility.Visible;
            set
            {
                XLSheet.Visibility = value ? XLWorksheetVisibility.Visible : XLWorksheetVisibility.Hidden;
                if (value || !XLSheet.TabActive) return;
                // A hidden sheet can't stay the active one: the first visible sheet takes its place.
                var visible = Workbook.Worksheets.FirstOrDefault(sheet => sheet.IsVisible);
                if (visible != null) Workbook.Worksheets.ActiveSheetIndex = visible.Index;
            }
        }

        public void AutoFitRow(int row)
        {
            XLSheet.Row(row + 1).AdjustToContents();
        }
    }

    public enum CellValueType
    {
        IsNull,
        IsString,
        IsNumeric,
        IsDateTime,
        IsBool,
        IsError,
        IsUnknown,
    }

    public enum CopyFormatType
    {
        SameAsAbove,
        Clear,
    }

    public class InsertOptions
    {
        public CopyFormatType CopyFormatType { get; set; }
    }

    public struct CellArea
    {
        public int StartRow;
        public int StartColumn;
        public int EndRow;
        public int EndColumn;
    }

    public class Cells
    {
        private readonly Worksheet _sheet;

        internal Cells(Worksheet sheet)
        {
            _sheet = sheet;
        }

        private IXLWorksheet XLSheet => _sheet.XLSheet;

        public Cell this[int row, int column] => new Cell(_sheet, XLSheet.Cell(row + 1, column + 1));

        private IXLRangeAddress Used(XLCellsUsedOptions options) => XLSheet.RangeUsed(options)?.RangeAddress;

        public int MinRow => (Used(XLCellsUsedOptions.All)?.FirstAddress.RowNumber ?? 0) - 1;
        public int MinColumn => (Used(XLCellsUsedOptions.All)?.FirstAddress.ColumnNumber ?? 0) - 1;
        public int MaxRow => (Used(XLCellsUsedOptions.All)?.LastAddress.RowNumber ?? 0) - 1;
        public int MaxColumn => (Used(XLCellsUsedOptions.All)?.LastAddress.ColumnNumber ?? 0) - 1;
        public int MinDataRow => (Used(XLCellsUsedOptions.Contents)?.FirstAddress.RowNumber ?? 0) - 1;
        public int MinDataColumn => (Used(XLCellsUsedOptions.Contents)?.FirstAddress.ColumnNumber ?? 0) - 1;
        public int MaxDataRow => (Used(XLCellsUsedOptions.Contents)?.LastAddress.RowNumber ?? 0) - 1;
        public int MaxDataColumn => (Used(XLCellsUsedOptions.Contents)?.LastAddress.ColumnNumber ?? 0) - 1;

        /// <summary>Standard column width in characters.</summary>
        public double StandardWidth
        {
            get => XLSheet.ColumnWidth;
            set => XLSheet.ColumnWidth = value;
        }

        public List<CellArea> MergedCells => XLSheet.MergedRanges.Select(range => new CellArea
        {
            StartRow = range.RangeAddress.FirstAddress.RowNumber - 1,
            StartColumn = range.RangeAddress.FirstAddress.ColumnNumber - 1,
            EndRow = range.RangeAddress.LastAddress.RowNumber - 1,
            EndColumn = range.RangeAddress.LastAddress.ColumnNumber - 1,
        }).ToList();

        public Range CreateRange(int firstRow, int firstColumn, int totalRows, int totalColumns)
        {
            return new Range(_sheet, firstRow, firstColumn, totalRows, totalColumns);
        }

        public void Merge(int firstRow, int firstColumn, int totalRows, int totalColumns)
        {
            CreateRange(firstRow, firstColumn, totalRows, totalColumns).Merge();
        }

        internal void Unmerge(int firstRow, int firstColumn, int totalRows, int totalColumns)
        {
            XLSheet.Range(firstRow + 1, firstColumn + 1, firstRow + totalRows, firstColumn + totalColumns).Unmerge();
        }

        // Column widths: pixels = characters * 7 + 5 (7 pixels a digit of the default font), as a sheet shows them.
        public int GetColumnWidthPixel(int column)
        {
            double width = XLSheet.Column(column + 1).Width;
            return (int)Math.Round(width < 1 ? width * 12 : width * 7 + 5);
        }

        public void SetColumnWidthPixel(int column, int pixels)
        {
            XLSheet.Column(column + 1).Width = pixels < 12 ? pixels / 12d : (pixels - 5) / 7d;
        }

        /// <summary>Row height in points.</summary>
        public double GetRowHeight(int row) => XLSheet.Row(row + 1).Height;

        public void SetRowHeight(int row, double height)
        {
            XLSheet.Row(row + 1).Height = height;
        }

        public void InsertRows(int rowIndex, int totalRows, InsertOptions options)
        {
            if (totalRows <= 0) return;
            XLSheet.Row(rowIndex + 1).InsertRowsAbove(totalRows);
            if (options?.CopyFormatType == CopyFormatType.Clear)
            {
                XLSheet.Rows(rowIndex + 1, rowIndex + totalRows).Clear(XLClearOptions.AllFormats);
            }
        }

        public void InsertColumns(int columnIndex, int totalColumns)
        {
            if (totalColumns <= 0) return;
            XLSheet.Column(columnIndex + 1).InsertColumnsBefore(totalColumns);
        }

        public void DeleteRows(int rowIndex, int totalRows)
        {
            if (totalRows <= 0) return;
            XLSheet.Rows(rowIndex + 1, rowIndex + totalRows).Delete();
        }

        public void DeleteColumns(int columnIndex, int totalColumns, bool updateReference)
        {
            // The updateReference argument is ignored in this stub, while in Aspose.Cells it
            // decides whether references in other worksheets are updated.
            if (totalColumns <= 0) return;
            XLSheet.Columns(columnIndex + 1, columnIndex + totalColumns).Delete();
        }

        /// <summary>Copies rows (values, styles, merges, heights) of <paramref name="source"/> to this sheet.</summary>
        public void CopyRows(Cells source, int sourceRowIndex, int destinationRowIndex, int rowNumber)
        {
            if (rowNumber <= 0) return;
            int lastColumn = Math.Max(source.MaxColumn, 0) + 1;
            source.XLSheet.Range(sourceRowIndex + 1, 1, sourceRowIndex + rowNumber, lastColumn)
                .CopyTo(XLSheet.Cell(destinationRowIndex + 1, 1));
            for (int i = 0; i < rowNumber; i++)
            {
                XLSheet.Row(destinationRowIndex + i + 1).Height = source.XLSheet.Row(sourceRowIndex + i + 1).Height;
            }
        }

        /// <summary>Copies columns (values, styles, merges, widths) of <paramref name="source"/> to this sheet.</summary>
        public void CopyColumns(Cells source, int sourceColumnIndex, int destinationColumnIndex, int columnNumber)
        {
            if (columnNumber <= 0) return;
            int lastRow = Math.Max(source.MaxRow, 0) + 1;
            source.XLSheet.Range(1, sourceColumnIndex + 1, lastRow, sourceColumnIndex + columnNumber)
                .CopyTo(XLSheet.Cell(1, destinationColumnIndex + 1));
            for (int i = 0; i < columnNumber; i++)
            {
                XLSheet.Column(destinationColumnIndex + i + 1).Width = source.XLSheet.Column(sourceColumnIndex + i + 1).Width;
            }
        }
    }

    public class Cell
    {
        private static readonly string[] ErrorTexts = { "#NULL!", "#DIV/0!", "#VALUE!", "#REF!", "#NAME?", "#NUM!", "#N/A" };

        internal IXLCell XLCell { get; }

        internal Cell(Worksheet worksheet, IXLCell cell)
        {
            Worksheet = worksheet;
            XLCell = cell;
        }

        public Worksheet Worksheet { get; }

        public int Row => XLCell.Address.RowNumber - 1;

        public int Column => XLCell.Address.ColumnNumber - 1;

        public CellValueType Type
        {
            get
            {
                if (XLCell.IsEmpty() && !XLCell.HasFormula) return CellValueType.IsNull;
                // ClosedXML leaves a formula cell's DataType as it was: its type is that of the value it evaluates to.
                switch (XLCell.HasFormula ? GetDataType(XLCell.Value) : XLCell.DataType)
                {
                    case XLDataType.Number: return CellValueType.IsNumeric;
                    case XLDataType.DateTime: return CellValueType.IsDateTime;
                    case XLDataType.Boolean: return CellValueType.IsBool;
                    case XLDataType.Text:
                        return ErrorTexts.Contains(XLCell.Value as string) ? CellValueType.IsError : CellValueType.IsString;
                    default: return CellValueType.IsUnknown;
                }
            }
        }

        private static XLDataType GetDataType(object value) => value is string ? XLDataType.Text
            : value is bool ? XLDataType.Boolean : value is DateTime ? XLDataType.DateTime : XLDataType.Number;

        public bool IsErrorValue => Type == CellValueType.IsError;

        /// <summary>The value as the cell's number format shows it (formatted by ExcelNumberFormat).</summary>
        public string DisplayStringValue
        {
            get
            {
                var culture = Worksheet.Workbook.Settings.CultureInfo ?? CultureInfo.CurrentCulture;
                switch (Type)
                {
                    case CellValueType.IsNull: return "";
                    case CellValueType.IsBool: return XLCell.GetBoolean() ? "TRUE" : "FALSE";
                    case CellValueType.IsNumeric:
                    case CellValueType.IsDateTime:
                        var format = new NumberFormat(GetStyle().InvariantCustom);
                        double number = DoubleValue;
                        return format.IsValid ? format.Format(number, culture) : number.ToString(culture);
                    default: return XLCell.GetString();
                }
            }
        }

        public double DoubleValue
        {
            get
            {
                switch (Type)
                {
                    case CellValueType.IsNull: return 0;
                    case CellValueType.IsNumeric: return XLCell.GetDouble();
                    case CellValueType.IsDateTime: return XLCell.GetDateTime().ToOADate();
                    case CellValueType.IsBool: return XLCell.GetBoolean() ? 1 : 0;
                    default: throw new CellsException($"{XLCell.Address} holds no number.");
                }
            }
        }

        public DateTime DateTimeValue
        {
            get
            {
                switch (Type)
                {
                    case CellValueType.IsDateTime: return XLCell.GetDateTime();
                    case CellValueType.IsNumeric: return DateTime.FromOADate(XLCell.GetDouble());
                    default: throw new CellsException($"{XLCell.Address} holds no date.");
                }
            }
        }

        /// <summary>Value as stored: null, string, double, DateTime or bool.</summary>
        internal object Value => Type == CellValueType.IsNull ? null : XLCell.Value;

        /// <summary>Puts the value as it is: a string stays text, numbers become doubles.</summary>
        public void PutValue(object value)
        {
            switch (value)
            {
                case null:
                    XLCell.Clear(XLClearOptions.Contents);
                    break;
                case string text:
                    XLCell.SetValue(text);
                    XLCell.DataType = XLDataType.Text;
                    break;
                case DateTime dateTime:
                    // The value keeps the cell's number format (ClosedXML would give it a date format).
                    var numberFormat = XLCell.Style.NumberFormat;
                    int formatId = numberFormat.NumberFormatId;
                    string format = numberFormat.Format;
                    XLCell.SetValue(dateTime);
                    if (string.IsNullOrEmpty(format)) XLCell.Style.NumberFormat.NumberFormatId = formatId;
                    else XLCell.Style.NumberFormat.Format = format;
                    break;
                case bool boolean:
                    XLCell.SetValue(boolean);
                    break;
                case sbyte _: case byte _: case short _: case ushort _: case int _: case uint _:
                case long _: case ulong _: case float _: case double _: case decimal _:
                    XLCell.SetValue(Convert.ToDouble(value));
                    break;
                default:
                    XLCell.SetValue(value.ToString());
                    XLCell.DataType = XLDataType.Text;
                    break;
            }
        }

        public Style GetStyle() => new Style(XLCell.Style);

        /// <summary>The stand-in draws nothing, so the displayed style is the cell's own style.</summary>
        public Style GetDisplayStyle() => GetStyle();

        public void SetStyle(Style style)
        {
            style.ApplyTo(XLCell);
        }
    }

    public class Range
    {
        internal Range(Worksheet worksheet, int firstRow, int firstColumn, int rowCount, int columnCount)
        {
            Worksheet = worksheet;
            FirstRow = firstRow;
            FirstColumn = firstColumn;
            RowCount = rowCount;
            ColumnCount = columnCount;
        }

        public Worksheet Worksheet { get; }
        public int FirstRow { get; }
        public int FirstColumn { get; }
        public int RowCount { get; }
        public int ColumnCount { get; }
        public int CellCount => RowCount * ColumnCount;

        private IXLRange XLRange => Worksheet.XLSheet.Range(FirstRow + 1, FirstColumn + 1, FirstRow + RowCount, FirstColumn + ColumnCount);

        public void Merge()
        {
            // One cell alone is no merge.
            if (CellCount <= 1) return;
            XLRange.Merge();
        }

        public void SetStyle(Style style)
        {
            foreach (var cell in XLRange.Cells()) style.ApplyTo(cell);
        }
    }

    public class Comment
    {
        internal Comment(IXLCell cell)
        {
            XLCell = cell;
        }

        internal IXLCell XLCell { get; }

        public int Row => XLCell.Address.RowNumber - 1;

        public int Column => XLCell.Address.ColumnNumber - 1;

        public string Note
        {
            get => XLCell.Comment.Text;
            set
            {
                XLCell.Comment.ClearText();
                XLCell.Comment.AddText(value ?? "");
            }
        }

        public bool AutoSize
        {
            get => XLCell.Comment.Style.Alignment.AutomaticSize;
            set => XLCell.Comment.Style.Alignment.AutomaticSize = value;
        }
    }

    /// <summary>Comments of a sheet in row, then column order.</summary>
    public class CommentCollection : IEnumerable<Comment>
    {
        private readonly Worksheet _sheet;

        internal CommentCollection(Worksheet sheet)
        {
            _sheet = sheet;
        }

        private List<Comment> List => _sheet.XLSheet.CellsUsed(XLCellsUsedOptions.Comments, cell => cell.HasComment)
            .OrderBy(cell => cell.Address.RowNumber).ThenBy(cell => cell.Address.ColumnNumber)
            .Select(cell => new Comment(cell)).ToList();

        public int Count => List.Count;

        public Comment this[int index] => List[index];

        /// <summary>Adds a comment to the cell, or finds the one it has; returns its index.</summary>
        public int Add(int row, int column)
        {
            var cell = _sheet.XLSheet.Cell(row + 1, column + 1);
            if (!cell.HasComment) cell.Comment.AddText("");
            return List.FindIndex(comment => comment.Row == row && comment.Column == column);
        }

        public void RemoveAt(int index)
        {
            List[index].XLCell.Clear(XLClearOptions.Comments);
        }

        public IEnumerator<Comment> GetEnumerator() => List.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
