// Stand-in for Aspose.Cells (a paid package that is not used), written from its callers in Main.
// The workbook holds its sheets in a ClosedXML workbook, which reads and writes .xlsx; the clipboard's
// XML Spreadsheet is read by SpreadsheetMLReader; XPS and PDF "rendering" give blank pages only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;

[assembly: InternalsVisibleTo("Aspose.Cells.GridDesktop")]

namespace Aspose.Cells
{
    /// <summary>Stand-in: the licence is not read or checked; the stand-in needs none.</summary>
    public class License
    {
        public void SetLicense(Stream stream)
        {
        }
    }

    public class CellsException : Exception
    {
        public CellsException(string message) : base(message) { }
    }

    public enum LoadFormat
    {
        Auto,
        SpreadsheetML,
    }

    public class LoadOptions
    {
        public LoadOptions() : this(LoadFormat.Auto) { }

        public LoadOptions(LoadFormat loadFormat)
        {
            LoadFormat = loadFormat;
        }

        public LoadFormat LoadFormat { get; }

        public CultureInfo CultureInfo { get; set; }
    }

    public enum SaveFormat
    {
        Xlsx,
        Xlsm,
        Xps,
        Pdf,
        Html,
    }

    public class WorkbookSettings
    {
        public CultureInfo CultureInfo { get; set; }
    }

    public class Workbook : IDisposable
    {
        internal XLWorkbook Book { get; private set; }

        public WorksheetCollection Worksheets { get; private set; }

        public WorkbookSettings Settings { get; } = new WorkbookSettings();

        public Workbook()
        {
            var book = new XLWorkbook();
            book.AddWorksheet("Sheet1");
            SetBook(book);
        }

        public Workbook(Stream stream, LoadOptions loadOptions)
        {
            if (stream.CanSeek) stream.Position = 0;
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            Load(copy, loadOptions);
        }

        public Workbook(string path, LoadOptions loadOptions)
        {
            Load(new MemoryStream(File.ReadAllBytes(path)), loadOptions);
        }

        // ClosedXML reads a loaded workbook's stream again when it saves, so each workbook keeps a
        // private stream of its own that nobody closes.
        private void Load(MemoryStream stream, LoadOptions loadOptions)
        {
            Settings.CultureInfo = loadOptions?.CultureInfo;
            stream.Position = 0;
            SetBook(loadOptions?.LoadFormat == LoadFormat.SpreadsheetML
                ? SpreadsheetMLReader.Read(stream)
                : new XLWorkbook(stream));
        }

        private MemoryStream SaveXlsx()
        {
            var buffer = new MemoryStream();
            // The file caches each formula's value, as ClosedXML evaluates it.
            Book.SaveAs(buffer, new SaveOptions { EvaluateFormulasBeforeSaving = true });
            return new MemoryStream(buffer.ToArray());
        }

        private void SetBook(XLWorkbook book)
        {
            Book = book;
            Worksheets = new WorksheetCollection(this);
        }

        /// <summary>Copies the whole content of <paramref name="source"/> into this workbook (through an .xlsx image).</summary>
        public void Copy(Workbook source)
        {
            SetBook(new XLWorkbook(source.SaveXlsx()));
        }

        public void CalculateFormula()
        {
            foreach (var sheet in Book.Worksheets)
            {
                foreach (var cell in sheet.CellsUsed(c => c.HasFormula))
                {
                    try
                    {
                        // Reading the value evaluates the formula and ClosedXML keeps it: Cell gives it, saving caches
                        // it. One ClosedXML does not know is left for Excel.
                        var value = cell.Value;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public void Save(Stream stream, SaveFormat saveFormat)
        {
            if (saveFormat == SaveFormat.Xps)
            {
                XpsWriter.Write(this, stream);
                return;
            }
            if (saveFormat == SaveFormat.Pdf)
            {
                PdfWriter.Write(this, stream);
                return;
            }
            if (saveFormat == SaveFormat.Html)
            {
                HtmlWriter.Write(this, stream);
                return;
            }
            SaveXlsx().CopyTo(stream);
        }

        public void Save(string path, SaveFormat saveFormat)
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
            {
                Save(stream, saveFormat);
            }
        }

        public void Dispose()
        {
            Book?.Dispose();
        }
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly Workbook _workbook;
        private readonly List<Worksheet> _sheets;

        internal WorksheetCollection(Workbook workbook)
        {
            _workbook = workbook;
            _sheets = workbook.Book.Worksheets.Select(sheet => new Worksheet(workbook, sheet)).ToList();
        }

        public int Count => _sheets.Count;

        public Worksheet this[int index] => _sheets[index];

        public int ActiveSheetIndex
        {
            get
            {
                int index = _sheets.FindIndex(sheet => sheet.XLSheet.TabActive);
                return index < 0 ? 0 : index;
            }
            set
            {
                for (int i = 0; i < _sheets.Count; i++)
                {
                    _sheets[i].XLSheet.TabActive = i == value;
                    _sheets[i].XLSheet.TabSelected = i == value;
                }
            }
        }

        internal Worksheet Add(string name)
        {
            var sheet = new Worksheet(_workbook, _workbook.Book.AddWorksheet(name));
            _sheets.Add(sheet);
            return sheet;
        }

        internal void Clear()
        {
            foreach (var sheet in _sheets) _workbook.Book.Worksheets.Delete(sheet.XLSheet.Name);
            _sheets.Clear();
        }

        /// <summary>Named ranges of the workbook and the tables of every sheet.</summary>
        public Range[] GetNamedRangesAndTables()
        {
            var ranges = new List<Range>();
            foreach (var named in _workbook.Book.NamedRanges)
            {
                ranges.AddRange(named.Ranges.Select(ToRange));
            }
            foreach (var sheet in _workbook.Book.Worksheets)
            {
                ranges.AddRange(sheet.NamedRanges.SelectMany(named => named.Ranges).Select(ToRange));
                ranges.AddRange(sheet.Tables.Select(table => ToRange(table.AsRange())));
            }
            return ranges.Count == 0 ? null : ranges.ToArray();
        }

        private Range ToRange(IXLRange range)
        {
            var sheet = _sheets.First(s => s.XLSheet == range.Worksheet);
            var address = range.RangeAddress;
            return new Range(sheet, address.FirstAddress.RowNumber - 1, address.FirstAddress.ColumnNumber - 1,
                range.RowCount(), range.ColumnCount());
        }

        public IEnumerator<Worksheet> GetEnumerator() => _sheets.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
