using System;
using System.IO;
using System.Linq;
using Aspose.Cells;
using Brirarel.Tests.DataStructure;
using ClosedXML.Excel;
using DataStructure;
using DataStructure.Calculation;
using Main.Output;
using Main.Output.Mapping;
using Xunit;

namespace Brirarel.Tests.Output
{
    public class OutputTests
    {
        /// <summary>A table 顧客 (名前, 金額) with the given records, in the order given.</summary>
        private static IRootRecord[] AddCustomers(TestDb t, params object[][] rows)
        {
            var table = t.AddTable("顧客", ("名前", DataType.ShortText, null), ("金額", DataType.Number, null));
            t.AddRecords(table, new[] { "名前", "金額" }, rows);
            table = t.Db.FindTable("顧客");
            // Records come back in record-id order, which the tests expect to match the order the
            // rows were given.
            return table.GetAllRecordIdList().Select(table.GetRecord).ToArray();
        }

        /// <summary>
        /// Row and Column are zero-based: row 0, column 1 is cell B1.
        /// </summary>
        private static MappingItem Item(ITable table, string fieldName, int row, int column)
        {
            return new MappingItem
            {
                SheetIndex = 0, Row = row, Column = column,
                ValueInfo = new MappingFieldValueInfo { Field = table.FindRootField(fieldName) },
            };
        }

        [Fact]
        public void FormOutputOfTwoRecordsIsSavedWithTheValuesInTheMappedCellsAndTheTemplatesFormulasComputed()
        {
            using var t = new TestDb();
            var records = AddCustomers(t, new object[] { "山田", 1200d }, new object[] { "佐藤", 80d });
            var table = t.Db.FindTable("顧客");
            // In this Form mapping, 名前 goes to B1 and 金額 to B2.
            var mapping = MappingData.Create(MappingType.Form, 0, new IMappingElement[] { Item(table, "名前", 0, 1), Item(table, "金額", 1, 1) });
            var dir = Path.Combine(Path.GetTempPath(), "output-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // A template .xlsx with its own labels in column A and a formula in B4; the fields go to column B.
                using (var book = new XLWorkbook())
                {
                    var sheet = book.AddWorksheet("Sheet1");
                    sheet.Cell("A1").SetValue("お名前");
                    sheet.Cell("A2").SetValue("ご請求額");
                    sheet.Cell("B4").SetFormulaA1("B2*1.1");
                    book.SaveAs(Path.Combine(dir, "template.xlsx"));
                }
                var template = WorkbookManipulator.ReadWorkbook(Path.Combine(dir, "template.xlsx"));
                CellDataExtractor extractor;
                // The extractor is built under the database access lock, and each extraction below
                // takes the lock again.
                using (t.Db.BeginAccessLock()) extractor = new CellDataExtractor(template, mapping, table, "請求書");
                for (int i = 0; i < records.Length; i++)
                {
                    // As RecordOutputHelper.ProcessForm and RecordOutputRunner.Run do for Excel and HTML output (the runner
                    // itself holds System.Printing types, which Mono lacks).
                    using (t.Db.BeginAccessLock())
                    using (var result = extractor.ExtractFormRecord(records[i], new CalculationContextInfo { OutputRecordNo = i + 1, OutputRecordCount = 2 },
                               new CellDataExtractor.ExtractorArgs { HideUnnecessarySheets = false, AdjustPaperSize = false }))
                    {
                        // Each record gets its own workbook, saved as .xlsx and as HTML before the
                        // result is disposed.
                        result.Workbook.Save(Path.Combine(dir, $"{i}.xlsx"), WorkbookData.GetSaveFormat(false));
                        result.Workbook.Save(Path.Combine(dir, $"{i}.html"), SaveFormat.Html);
                    }
                }

                // Aspose Cells index is [row, column] from zero, so c[3, 1] is B4.
                var cells = Enumerable.Range(0, 2).Select(i => WorkbookManipulator.ReadWorkbook(Path.Combine(dir, $"{i}.xlsx")).Worksheets[0].Cells).ToArray();
                Assert.Equal(new[] { "山田", "佐藤" }, cells.Select(c => c[0, 1].DisplayStringValue));
                Assert.Equal(new[] { 1200d, 80d }, cells.Select(c => c[1, 1].DoubleValue));
                Assert.All(cells, c => Assert.Equal("ご請求額", c[1, 0].DisplayStringValue));
                // B4 gives 1.1 times B2; the file keeps the formula and caches its value; the HTML shows it.
                Assert.Equal(new[] { 1320d, 88d }, cells.Select(c => Math.Round(c[3, 1].DoubleValue, 9)));
                var saved = Enumerable.Range(0, 2).Select(i => new XLWorkbook(Path.Combine(dir, $"{i}.xlsx")).Worksheet(1).Cell("B4")).ToArray();
                Assert.All(saved, cell => Assert.Equal("B2*1.1", cell.FormulaA1));
                // The cached value is what a reader sees without recalculating the formula.
                Assert.Equal(new[] { "1320", "88" }, saved.Select(cell => cell.CachedValue.ToString()));
                Assert.Contains("<tr><td></td><td>1320</td></tr>", File.ReadAllText(Path.Combine(dir, "0.html")));
                Assert.Contains("<tr><td></td><td>88</td></tr>", File.ReadAllText(Path.Combine(dir, "1.html")));
                // The template itself is left as it was.
                Assert.Equal(Aspose.Cells.CellValueType.IsNull, template.Worksheets[0].Cells[0, 1].Type);
            }
            finally
            {
                // The finally block removes the temporary files even when an assertion fails.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LabelsFillAPageRowByRowFromTheStartPositionAndOverflowToTheNextSheet()
        {
            using var t = new TestDb();
            var records = AddCustomers(t, new object[] { "A", 1d }, new object[] { "B", 2d }, new object[] { "C", 3d }, new object[] { "D", 4d });
            var table = t.Db.FindTable("顧客");
            // 2 x 2 labels a page, each 2 columns by 3 rows with one spacer column: labels start at columns 0 and 3, rows 0 and 3.
            var label = new LabelSettingData { Width = 2, Height = 3, HorizontalSpacing = 1, HorizontalCount = 2, VerticalCount = 2 };
            var mapping = MappingData.Create(MappingType.Label, 0, new IMappingElement[] { Item(table, "名前", 0, 0) }, label);
            // The first label of the sheet is already used: output starts at the second one.
            var labelArgs = new CellDataExtractor.LabelArgs { LabelStartPosition = 1, Orientation = CellDataExtractor.ExtractingOrientation.Z };

            CellDataExtractor extractor;
            Cells first, second;
            using (t.Db.BeginAccessLock())
            {
                extractor = new CellDataExtractor(WorkbookManipulator.NewWorkbook(), mapping, table, "宛名");
                first = extractor.ExtractLabelRecords(records, 0, labelArgs).GetOutputWorksheet().Cells;
                second = extractor.ExtractLabelRecords(records, 1, labelArgs).GetOutputWorksheet().Cells;
            }

            // One skipped slot plus 4 records makes 5 slots; at 4 labels a page that is 2 sheets.
            Assert.Equal(2, extractor.GetLabelSheetCount(records.Length, labelArgs));
            Assert.Equal(new[] { "", "A", "B", "C" }, new[] { first[0, 0], first[0, 3], first[3, 0], first[3, 3] }.Select(c => c.DisplayStringValue));
            Assert.Equal(new[] { "D", "" }, new[] { second[0, 0], second[0, 3] }.Select(c => c.DisplayStringValue));
            // The second sheet (index 1) starts with D, the fourth record.
            Assert.Same(records[3], extractor.GetLabelFirstRecord(records, 1, labelArgs));
        }
    }
}
