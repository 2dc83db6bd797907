// Stand-in for Aspose.Cells (a paid package that is not used), written from its callers in Main.
// Rendering is not part of the stand-in: "saving as PDF" writes a valid PDF with one blank page, of the
// sheet's paper size, for each visible sheet; "saving as HTML" writes each visible sheet's used range as a
// plain table of the cells' displayed text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Aspose.Cells
{
    internal static class PdfWriter
    {
        public static void Write(Workbook workbook, Stream stream)
        {
            var sheets = workbook.Worksheets.Where(sheet => sheet.IsVisible).ToList();
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", sheets.Select((sheet, i) => $"{i + 3} 0 R")) + $"] /Count {sheets.Count} >>",
            };
            foreach (var sheet in sheets)
            {
                var setup = sheet.PageSetup;
                bool landscape = setup.Orientation == PageOrientationType.Landscape;
                // PDF measures in points, 72 an inch.
                double width = (landscape ? setup.PaperHeight : setup.PaperWidth) * 72;
                double height = (landscape ? setup.PaperWidth : setup.PaperHeight) * 72;
                objects.Add(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width:0.##} {height:0.##}] >>"));
            }

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            var bytes = Encoding.ASCII.GetBytes(pdf.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    internal static class HtmlWriter
    {
        public static void Write(Workbook workbook, Stream stream)
        {
            var html = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"></head><body>\n");
            foreach (var sheet in workbook.Worksheets.Where(sheet => sheet.IsVisible))
            {
                var cells = sheet.Cells;
                html.Append($"<table border=\"1\" title=\"{WebUtility.HtmlEncode(sheet.Name)}\">\n");
                for (int row = 0; row <= cells.MaxDataRow; row++)
                {
                    html.Append("<tr>");
                    for (int column = 0; column <= cells.MaxDataColumn; column++)
                    {
                        html.Append("<td>").Append(WebUtility.HtmlEncode(cells[row, column].DisplayStringValue)).Append("</td>");
                    }
                    html.Append("</tr>\n");
                }
                html.Append("</table>\n");
            }
            html.Append("</body></html>\n");
            var bytes = new UTF8Encoding(false).GetBytes(html.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
