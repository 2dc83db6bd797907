// Stand-in for Aspose.Cells (a paid package that is not used), written from its callers in Main:
// reads the XML Spreadsheet (SpreadsheetML 2003) that spreadsheets put on the clipboard into a ClosedXML
// workbook: sheets, cell values, merges, number formats and borders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ClosedXML.Excel;

namespace Aspose.Cells
{
    internal static class SpreadsheetMLReader
    {
        private static readonly XNamespace Ss = "urn:schemas-microsoft-com:office:spreadsheet";

        public static XLWorkbook Read(Stream stream)
        {
            // The clipboard's copy ends with a NUL byte.
            string xml = new StreamReader(stream).ReadToEnd().TrimEnd('\0');
            var document = XDocument.Parse(xml);
            var root = document.Root ?? throw new CellsException("The XML Spreadsheet is empty.");
            var styles = root.Element(Ss + "Styles")?.Elements(Ss + "Style")
                .ToDictionary(style => (string)style.Attribute(Ss + "ID"), style => style) ?? new Dictionary<string, XElement>();

            var book = new XLWorkbook();
            int sheetNumber = 0;
            foreach (var worksheet in root.Elements(Ss + "Worksheet"))
            {
                sheetNumber++;
                var sheet = book.AddWorksheet((string)worksheet.Attribute(Ss + "Name") ?? $"Sheet{sheetNumber}");
                var table = worksheet.Element(Ss + "Table");
                if (table == null) continue;

                int rowNumber = 0;
                foreach (var row in table.Elements(Ss + "Row"))
                {
                    rowNumber = (int?)row.Attribute(Ss + "Index") ?? rowNumber + 1;
                    int columnNumber = 0;
                    foreach (var cellElement in row.Elements(Ss + "Cell"))
                    {
                        columnNumber = (int?)cellElement.Attribute(Ss + "Index") ?? columnNumber + 1;
                        var cell = sheet.Cell(rowNumber, columnNumber);
                        if (styles.TryGetValue((string)cellElement.Attribute(Ss + "StyleID") ?? "Default", out var style))
                            ApplyStyle(cell, style);
                        // Only the cell's Data value is set here. An ss:Formula attribute on the
                        // cell is not read, whereas Aspose.Cells loads the formula together with
                        // the value.
                        SetValue(cell, cellElement.Element(Ss + "Data"));

                        int across = (int?)cellElement.Attribute(Ss + "MergeAcross") ?? 0;
                        int down = (int?)cellElement.Attribute(Ss + "MergeDown") ?? 0;
                        if (across > 0 || down > 0)
                            sheet.Range(rowNumber, columnNumber, rowNumber + down, columnNumber + across).Merge();
                        columnNumber += across;
                    }
                }
            }
            if (sheetNumber == 0) book.AddWorksheet("Sheet1");
            return book;
        }

        private static void SetValue(IXLCell cell, XElement data)
        {
            if (data == null) return;
            string text = data.Value;
            switch ((string)data.Attribute(Ss + "Type"))
            {
                case "Number":
                    cell.SetValue(double.Parse(text, CultureInfo.InvariantCulture));
                    break;
                case "DateTime":
                    cell.SetValue(DateTime.Parse(text, CultureInfo.InvariantCulture));
                    break;
                case "Boolean":
                    cell.SetValue(text == "1");
                    break;
                default:
                    // String and Error values are kept as their text.
                    cell.SetValue(text);
                    cell.DataType = XLDataType.Text;
                    break;
            }
        }

        /// <summary>
        /// Only the number format and the borders are taken from the style. Font, fill (Interior)
        /// and alignment are dropped here, whereas Aspose.Cells keeps them when it loads an XML
        /// Spreadsheet.
        /// </summary>
        private static void ApplyStyle(IXLCell cell, XElement style)
        {
            var format = (string)style.Element(Ss + "NumberFormat")?.Attribute(Ss + "Format");
            if (!string.IsNullOrEmpty(format))
                cell.Style.NumberFormat.Format = NamedFormat(format);

            var borders = style.Element(Ss + "Borders");
            if (borders == null) return;
            foreach (var border in borders.Elements(Ss + "Border"))
            {
                var line = LineStyle((string)border.Attribute(Ss + "LineStyle"), (int?)border.Attribute(Ss + "Weight") ?? 1);
                switch ((string)border.Attribute(Ss + "Position"))
                {
                    case "Left": cell.Style.Border.LeftBorder = line; break;
                    case "Right": cell.Style.Border.RightBorder = line; break;
                    case "Top": cell.Style.Border.TopBorder = line; break;
                    case "Bottom": cell.Style.Border.BottomBorder = line; break;
                }
            }
        }

        // The format names XML Spreadsheet uses in place of a format code.
        private static string NamedFormat(string format)
        {
            switch (format)
            {
                case "General": return "General";
                case "General Number": return "0";
                case "General Date": return "yyyy/m/d h:mm";
                case "Short Date": return "yyyy/m/d";
                case "Long Date": return "yyyy\"年\"m\"月\"d\"日\"";
                case "Short Time": return "h:mm";
                case "Long Time": return "h:mm:ss";
                case "Fixed": return "0.00";
                case "Standard": return "#,##0.00";
                case "Percent": return "0.00%";
                case "Scientific": return "0.00E+00";
                default: return format;
            }
        }

        private static XLBorderStyleValues LineStyle(string lineStyle, int weight)
        {
            switch (lineStyle)
            {
                case null:
                case "None":
                    return XLBorderStyleValues.None;
                case "Double": return XLBorderStyleValues.Double;
                case "Dot": return weight > 1 ? XLBorderStyleValues.Dotted : XLBorderStyleValues.Hair;
                case "Dash": return weight > 1 ? XLBorderStyleValues.MediumDashed : XLBorderStyleValues.Dashed;
                case "DashDot": return weight > 1 ? XLBorderStyleValues.MediumDashDot : XLBorderStyleValues.DashDot;
                case "DashDotDot": return weight > 1 ? XLBorderStyleValues.MediumDashDotDot : XLBorderStyleValues.DashDotDot;
                case "SlantDashDot": return XLBorderStyleValues.SlantDashDot;
                default: return weight >= 3 ? XLBorderStyleValues.Thick : weight == 2 ? XLBorderStyleValues.Medium : XLBorderStyleValues.Thin;
            }
        }
    }
}
