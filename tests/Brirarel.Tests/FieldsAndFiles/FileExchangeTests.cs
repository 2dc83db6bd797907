using System;
using System.IO;
using System.Linq;
using System.Text;
using Brirarel.Tests.DataStructure;
using CsvHelper;
using DataStructure;
using Main.Data;
using Main.FileExchange.Export;
using Main.FileExchange.Import;
using Main.FileExchange.TableMaking;
using Xunit;

namespace Brirarel.Tests.FieldsAndFiles
{
    /// <summary>Importing a delimited file into a table, exporting records and making a table from a file.</summary>
    public class FileExchangeTests
    {
        /// <summary>
        /// Code page 932 is Shift-JIS. The import file is written in it and the export is read back
        /// in it.
        /// </summary>
        private static readonly Encoding ShiftJis = Encoding.GetEncoding(932);

        private static string WriteFile(TestDb t, string name, string text, Encoding encoding)
        {
            var path = Path.Combine(t.Dir, name);
            File.WriteAllText(path, text, encoding);
            return path;
        }

        [Fact]
        public void CsvImportedIntoATableIsExportedBackTheSame()
        {
            using var t = new TestDb();
            var table = t.AddTable("顧客", ("名前", DataType.ShortText, null), ("住所", DataType.ShortText, null), ("金額", DataType.Number, null));
            // The address holds a comma and so is quoted. The export must quote it again, with the
            // same CRLF line ends, for the texts to compare equal.
            const string csv = "名前,住所,金額\r\n山田,\"東京都千代田区1-1, ビル\",1200\r\n佐藤,大阪市北区,80\r\n";
            // Shift-JIS with no mark: the encoding and the CSV format are detected from the file.
            var path = WriteFile(t, "顧客.csv", csv, ShiftJis);

            // FirstLineIsItemName keeps its default here, so the header line is not imported as a
            // record.
            var setting = new ImportSettingModel { Path = path, TableId = table.Id };
            var fieldNames = new[] { "名前", "住所", "金額" };
            // Column i of the file goes to the field of fieldNames[i], which follows the file's
            // column order.
            for (var i = 0; i < fieldNames.Length; i++) setting.Assign(i, table.FindRootField(fieldNames[i]).Id);
            var importer = new Importer(t.Db);
            // A null result means the file was read. Records are only added when AddTo runs inside
            // a transaction.
            Assert.Null(importer.Import(setting));
            Assert.Empty(importer.GetErrorMessages());
            t.Edit(importer.AddTo);

            Assert.Equal(new object[] { "東京都千代田区1-1, ビル", "大阪市北区" }, t.Column(table, "住所"));
            Assert.Equal(new object[] { 1200d, 80d }, t.Column(table, "金額"));

            // Exported as ExportWindow.WriteDirect does: the item name line, then one line per record.
            table = t.Db.FindTable("顧客");
            var items = fieldNames.Select(name => new ExportFieldItem
            {
                Output = true, FieldId = table.FindRootField(name).Id, DbField = name, Band = table.GetRootBand(),
            }).ToArray();
            var model = new ExportSettingModel { CharCode = ExportCharCode.ShiftJis };
            var exportPath = Path.Combine(t.Dir, "出力.csv");
            using (var writer = new StreamWriter(exportPath, false, model.GetEncoding()))
            using (var csvWriter = new CsvWriter(writer))
            using (t.Db.BeginAccessLock())
            {
                // The label record written next is the header, so CsvWriter must not add one of
                // its own.
                csvWriter.Configuration.HasHeaderRecord = false;
                var exporter = new Exporter(model, table, items);
                exporter.GetLabelRecord().Write(csvWriter);
                foreach (var record in table.GetRecords(null))
                foreach (var row in exporter.Convert(record))
                    row.Write(csvWriter);
            }

            Assert.Equal(csv, File.ReadAllText(exportPath, ShiftJis));
        }

        [Fact]
        public void ImportReportsValuesThatDoNotFitTheFieldAndUpdatesByKey()
        {
            using var t = new TestDb();
            var table = t.AddTable("顧客", ("名前", DataType.ShortText, null), ("金額", DataType.Number, null));
            t.AddRecords(table, new[] { "名前", "金額" }, new object[] { "山田", 1d });
            // This file has no header line, is tab separated and is UTF-8 with no mark. The second
            // line's amount is not a number.
            var path = WriteFile(t, "顧客.tsv", "山田\t1200\n田中\tたくさん\n", new UTF8Encoding(false));

            var setting = new ImportSettingModel { Path = path, TableId = table.Id, FirstLineIsItemName = false };
            setting.Assign(0, table.FindRootField("名前").Id);
            setting.Assign(1, table.FindRootField("金額").Id);
            // A file line whose 名前 matches an existing record updates that record instead of
            // adding one.
            setting.KeyFieldIds.Add(table.FindRootField("名前").Id);
            var importer = new Importer(t.Db);
            Assert.Null(importer.Import(setting));
            t.Edit(importer.AddTo);

            // The line whose key matches updates that record; the other is added, without the bad number.
            Assert.Equal(new[] { "2行目：「たくさん」は、フィールド「金額」の値に出来ません。" }, importer.GetErrorMessages());
            Assert.Equal(new object[] { "山田", "田中" }, t.Column(table, "名前"));
            // 山田's 1 is replaced by 1200. 田中 is added with 金額 left empty.
            Assert.Equal(new object[] { 1200d, null }, t.Column(table, "金額"));
            // A file that does not exist gives a non-null result rather than an exception.
            Assert.NotNull(new Importer(t.Db).Import(new ImportSettingModel { Path = path + ".none", TableId = table.Id }));
        }

        [Fact]
        public void FileThatFailedToReadIsReadAgainOnceFixed()
        {
            using var t = new TestDb();
            // A bare quote inside an unquoted field is refused by the CSV reader.
            var path = WriteFile(t, "商品.csv", "品名,サイズ\r\nモニター,27\"型\r\n", new UTF8Encoding(false));
            var reader = new TableFileReader();
            string errorDetail = null;
            Assert.ThrowsAny<Exception>(() => reader.Setup(path, ImportFormat.Csv, ImportCharCode.Utf8, ref errorDetail));

            File.WriteAllText(path, "品名,サイズ\r\nモニター,27型\r\n", new UTF8Encoding(false));
            // The same reader, set up again after it failed, reports Changed once the file reads.
            Assert.Equal(TableFileReader.Result.Changed, reader.Setup(path, ImportFormat.Csv, ImportCharCode.Utf8, ref errorDetail));
            Assert.Equal(new[] { "品名", "サイズ" }, reader.Columns.Select(c => c.FirstItem));
        }

        [Fact]
        public void ImportedPhoneNumberIsStoredWithoutHyphens()
        {
            using var t = new TestDb();
            // As MainContainer.CreateDatabase sets it; normalizing needs no splitter.
            t.Db.ShortTextFormatter = new ShortTextFormatter(null);
            var table = t.AddTable("顧客", (_, fields) => fields[1].DataFormat = DataFormat.Tel, ("名前", DataType.ShortText, null), ("電話番号", DataType.ShortText, null));
            var path = WriteFile(t, "顧客.csv", "山田,03-5555-6666\n", new UTF8Encoding(false));

            var setting = new ImportSettingModel { Path = path, TableId = table.Id, FirstLineIsItemName = false };
            setting.Assign(0, table.FindRootField("名前").Id);
            setting.Assign(1, table.FindRootField("電話番号").Id);
            var importer = new Importer(t.Db);
            Assert.Null(importer.Import(setting));
            t.Edit(importer.AddTo);

            // Stored as the grid stores it, so the caller search (an exact match) finds 0355556666.
            Assert.Equal(new object[] { "0355556666" }, t.Column(table, "電話番号"));
        }

        [Fact]
        public void ExportGivesOneLinePerChildRecordAndSpreadsMultiValues()
        {
            using var t = new TestDb();
            var table = t.AddTable("注文", (tbl, fields) =>
                {
                    fields[1].IsMultiValue = true;
                    TestDb.AddBand(tbl, "明細", ("品名", DataType.ShortText, null));
                },
                ("名前", DataType.ShortText, null), ("タグ", DataType.ShortText, null));
            t.Edit(transaction =>
            {
                var band = table.FindBand("明細");
                // 佐藤 has a single tag and no child rows, but still gets one export line.
                foreach (var (name, tags, items) in new[] { ("山田", new[] { "a", "b", "c" }, new[] { "机", "椅子" }), ("佐藤", new[] { "d" }, new string[0]) })
                {
                    var record = table.CreateRecord();
                    transaction.AddingRecord(table.Id, record);
                    record.AddValueAuto(table.FindRootField("名前"), name);
                    foreach (var tag in tags) record.AddValueAuto(table.FindRootField("タグ"), tag);
                    foreach (var item in items)
                    {
                        var row = band.CreateRecord();
                        record.GetChildTable(band.Id).AddRecord(row, true);
                        row.AddValueAuto(band.FindField("品名"), item);
                    }
                }
            });

            table = t.Db.FindTable("注文");
            var childBand = table.FindBand("明細");
            var items = new[]
            {
                new ExportFieldItem { Output = true, FieldId = table.FindRootField("名前").Id, DbField = "名前", Band = table.GetRootBand() },
                // All the values of a multi-value field: as many columns as the record with the most.
                new ExportFieldItem { Output = true, FieldId = table.FindRootField("タグ").Id, DbField = "タグ", Band = table.GetRootBand(), IsMultiValue = true, MultiValueCount = -1 },
                new ExportFieldItem { Output = true, FieldId = childBand.FindField("品名").Id, DbField = "明細/品名", Band = childBand },
            };
            using (t.Db.BeginAccessLock())
            {
                var exporter = new Exporter(new ExportSettingModel(), table, items);
                // The counting pass must run before Convert, so that the tag column count (three,
                // from 山田) is known.
                using (exporter.MultiValueOutputCountCalcurating())
                    foreach (var record in table.GetRecords(null)) exporter.CalcurateMultiValueOutputCount(record);
                var lines = new[] { exporter.GetLabelRecord() }.Concat(table.GetRecords(null).SelectMany(exporter.Convert))
                    .Select(row => string.Join(",", Enumerable.Range(0, row.ItemCount).Select(i => row[i])));

                // There is one line per child row, with the parent's values repeated. 佐藤 has no
                // child rows, so its line pads the missing tags and the item with empty cells.
                Assert.Equal(new[] { "名前,タグ(1),タグ(2),タグ(3),明細/品名", "山田,a,b,c,机", "山田,a,b,c,椅子", "佐藤,d,,," }, lines);
            }
        }

        [Fact]
        public void TableMadeFromAFileGuessesFieldTypesAndFormats()
        {
            using var t = new TestDb();
            // The trailing comma gives an eighth, unnamed column, which becomes フィールド8. The file
            // is UTF-8 with a mark, and 備考 holds a quoted line break.
            var path = WriteFile(t, "会員.csv",
                "名前,郵便番号,金額,登録日,更新,備考,混在,\r\n" +
                "山田,100-0001,\"1,200\",2024/01/15,2024/01/15 10:30,\"一行目\r\n二行目\",12,\r\n" +
                "佐藤,530-0001,80,2024/02/01,2024/02/01 08:00:05,なし,十二,\r\n", new UTF8Encoding(true));

            ITable made;
            using (t.Db.BeginAccessLock())
            {
                var exchangeTable = CsvExchangeTable.Read(path, CsvExchangeTable.Format.Csv, TableFileReader.GetFileEncoding(path));
                made = ExchangeTableMaker.CreateTable(t.Db, exchangeTable, "会員");
                // As TableConfirmWindow does on OK, once the fields are settled.
                ExchangeTableMaker.AddRecords(made, exchangeTable);
            }
            t.Edit(transaction => transaction.AddingTable(made));

            var table = t.Db.FindTable("会員");
            var fields = table.GetRootFields();
            Assert.Equal(new[] { "名前", "郵便番号", "金額", "登録日", "更新", "備考", "混在", "フィールド8" }, fields.Select(f => f.Name));
            // As the data implies: 備考 has a line break and becomes LongText, 混在 holds 十二 and stays
            // ShortText, and 更新 has seconds and becomes DateTimeSec.
            Assert.Equal("ShortText/None ShortText/ZipCode Number/None DateTime/Date DateTime/DateTimeSec LongText/None ShortText/None ShortText/None",
                string.Join(" ", fields.Select(f => $"{f.DataType}/{f.DataFormat}")));
            // The first field becomes the caption.
            Assert.Equal(table.FindRootField("名前").Id, table.Schema.CaptionFieldId);
            // The quoted "1,200" is read as 1200.
            Assert.Equal(new object[] { 1200d, 80d }, t.Column(table, "金額"));
            Assert.Equal(new object[] { new DateTime(2024, 1, 15), new DateTime(2024, 2, 1) }, t.Column(table, "登録日"));
            Assert.Equal(new object[] { "12", "十二" }, t.Column(table, "混在"));
        }
    }
}
