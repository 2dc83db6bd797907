// Stand-in for Aspose.Cells (a paid package that is not used), written from its callers in Main.
// Rendering is not part of the stand-in: "saving as XPS" writes a valid XPS document with one blank page,
// of the sheet's paper size, for each visible sheet, so that a preview can open it.
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;

namespace Aspose.Cells
{
    internal static class XpsWriter
    {
        private const string XpsNamespace = "http://schemas.microsoft.com/xps/2005/06";

        public static void Write(Workbook workbook, Stream stream)
        {
            using (var package = Package.Open(stream, FileMode.Create, FileAccess.ReadWrite))
            {
                var sequenceUri = new Uri("/FixedDocumentSequence.fdseq", UriKind.Relative);
                var documentUri = new Uri("/Documents/1/FixedDocument.fdoc", UriKind.Relative);
                AddPart(package, sequenceUri, "application/vnd.ms-package.xps-fixeddocumentsequence+xml",
                    $"<FixedDocumentSequence xmlns=\"{XpsNamespace}\"><DocumentReference Source=\"{documentUri}\"/></FixedDocumentSequence>");
                package.CreateRelationship(sequenceUri, TargetMode.Internal,
                    "http://schemas.microsoft.com/xps/2005/06/fixedrepresentation");

                var pages = new StringBuilder();
                int pageNumber = 0;
                foreach (var sheet in workbook.Worksheets.Where(sheet => sheet.IsVisible))
                {
                    pageNumber++;
                    var setup = sheet.PageSetup;
                    bool landscape = setup.Orientation == PageOrientationType.Landscape;
                    // XPS measures in 1/96 inch.
                    double width = (landscape ? setup.PaperHeight : setup.PaperWidth) * 96;
                    double height = (landscape ? setup.PaperWidth : setup.PaperHeight) * 96;
                    string source = $"/Documents/1/Pages/{pageNumber}.fpage";
                    AddPart(package, new Uri(source, UriKind.Relative), "application/vnd.ms-package.xps-fixedpage+xml",
                        FormattableString.Invariant($"<FixedPage xmlns=\"{XpsNamespace}\" Width=\"{width:0.##}\" Height=\"{height:0.##}\" xml:lang=\"und\"/>"));
                    pages.Append($"<PageContent Source=\"{source}\"/>");
                }
                AddPart(package, documentUri, "application/vnd.ms-package.xps-fixeddocument+xml",
                    $"<FixedDocument xmlns=\"{XpsNamespace}\">{pages}</FixedDocument>");
            }
        }

        private static void AddPart(Package package, Uri uri, string contentType, string xml)
        {
            var part = package.CreatePart(uri, contentType, CompressionOption.Normal);
            using (var writer = new StreamWriter(part.GetStream(), new UTF8Encoding(false)))
            {
                writer.Write(xml);
            }
        }
    }
}
