using System;
using System.Linq;
using DataStructure;
using DataStructure.Calculation;
using DataStructure.Config;
using Xunit;

namespace Brirarel.Tests.DataStructure
{
    public class DatabaseTests
    {
        [Fact]
        public void RecordsSurviveSaveCloseAndReopen()
        {
            using var t = new TestDb();
            var table = t.AddTable("顧客", ("名前", DataType.ShortText, null), ("金額", DataType.Number, null));
            // Ids come back in adding order: ids[1] is 佐藤 and ids[2] is 田中.
            t.AddRecords(table, new[] { "名前", "金額" }, new object[] { "山田", 1200d }, new object[] { "佐藤", 80d }, new object[] { "田中", 5d });
            // As ViewRootRecord edits a copy of a stored record and commits it as an update.
            t.Edit(transaction =>
            {
                var stored = t.Db.FindTable("顧客");
                var ids = stored.GetAllRecordIdList();
                // Edit gives a copy. The stored record changes only through UpdatingRecord.
                var record = stored.GetRecord(ids[1]).Edit();
                record.SetCell(stored.FindRootField("金額").Id, 90d);
                transaction.UpdatingRecord(stored.Id, record);
                transaction.DeletingRecords(stored.Id, new[] { ids[2] });
            });

            t.Reopen();

            // 田中 is gone and 佐藤's amount went from 80 to 90.
            Assert.Equal(new object[] { "山田", "佐藤" }, t.Column(table, "名前"));
            Assert.Equal(new object[] { 1200d, 90d }, t.Column(table, "金額"));
        }

        [Fact]
        public void FieldAddedToATableKeepsItsRecords()
        {
            using var t = new TestDb();
            var table = t.AddTable("顧客", ("名前", DataType.ShortText, null));
            t.AddRecords(table, new[] { "名前" }, new object[] { "山田" });

            t.AddField("顧客", "金額", DataType.Number);
            t.AddRecords(table, new[] { "名前", "金額" }, new object[] { "佐藤", 5d });
            t.Reopen();

            Assert.Equal(new object[] { "山田", "佐藤" }, t.Column(table, "名前"));
            // A record added before the field existed reads null, not 0.
            Assert.Equal(new object[] { null, 5d }, t.Column(table, "金額"));
        }

        [Fact]
        public void FieldTypeChangeEmptiesAMultiValueThatCannotBeConverted()
        {
            using var t = new TestDb();
            // fields[1] is 点数, following the order of the field tuples.
            var table = t.AddTable("顧客", (tbl, fields) => fields[1].IsMultiValue = true, ("名前", DataType.ShortText, null), ("点数", DataType.ShortText, null));
            t.Edit(transaction =>
            {
                foreach (var (name, points) in new[] { ("山田", new[] { "10", "20" }), ("佐藤", new[] { "30", "未定" }) })
                {
                    var record = table.CreateRecord();
                    transaction.AddingRecord(table.Id, record);
                    record.AddValueAuto(table.FindRootField("名前"), name);
                    foreach (var point in points) record.AddValueAuto(table.FindRootField("点数"), point);
                }
            });

            // As FieldDefinitionWindow changes the type of a field in a copy of the schema.
            t.Edit(transaction =>
            {
                var schema = t.Db.FindTable("顧客").Schema.Edit();
                schema.RootBand.GetFields().Single(f => f.Name == "点数").DataType = DataType.Number;
                transaction.UpdatingSchema(schema);
            });
            t.Reopen();

            // "10" and "20" convert to numbers. "未定" cannot, so 佐藤's whole multi-value becomes
            // null, not just that one value.
            Assert.Equal(new object[] { new[] { 10d, 20d }, null }, t.Column(table, "点数"));
        }

        public class StoredSetting
        {
            public string Name { get; set; }
            public int[] Widths { get; set; }
        }

        [Fact]
        public void SettingsStoredInTheDataStoreSurviveReopen()
        {
            using var t = new TestDb();

            // As MainContainerContent saves the layouts and filters of a database.
            t.Db.GetDataStore().SetContent("main", 10, new StoredSetting { Name = "一覧", Widths = new[] { 80, 120 } });
            t.Reopen();

            // Read back as the same type it was stored as, under the same key and number.
            var setting = t.Db.GetDataStore().GetContent<StoredSetting>("main", 10);
            Assert.Equal("一覧", setting.Name);
            Assert.Equal(new[] { 80, 120 }, setting.Widths);
        }

        [Fact]
        public void CalculationFieldComputesFromItsFormula()
        {
            using var t = new TestDb();
            var table = t.AddTable("商品",
                ("名前", DataType.ShortText, null), ("単価", DataType.Number, null), ("数量", DataType.Number, null),
                ("金額", DataType.Calculation, "[単価]*[数量]+1"),
                ("表示", DataType.Calculation, "[名前] & \"様\""),
                ("切上", DataType.Calculation, "ROUNDUP([単価]/3, 0)"));
            t.AddRecords(table, new[] { "名前", "単価", "数量" }, new object[] { "りんご", 100d, 3d });

            // 100 × 3 + 1 = 301.
            Assert.Equal(301d, t.Column(table, "金額").Single());
            Assert.Equal("りんご様", t.Column(table, "表示").Single());
            // 100 / 3 = 33.33…, rounded up to 0 digits gives 34.
            Assert.Equal(34d, t.Column(table, "切上").Single());
        }

        [Fact]
        public void Atan2TakesXThenY()
        {
            using var t = new TestDb();
            // As the usage text of ATAN2 gives it: x first, then y.
            var table = t.AddTable("点", ("x", DataType.Number, null), ("y", DataType.Number, null),
                ("角度", DataType.Calculation, "DEGREES(ATAN2([x], [y]))"));
            // With x = 0 and y = 2, x-first gives 90°. A y-first reading would give atan2(0, 2) =
            // 0°.
            t.AddRecords(table, new[] { "x", "y" }, new object[] { 0d, 2d });

            Assert.Equal(90d, (double)t.Column(table, "角度").Single(), 9);
        }

        [Fact]
        public void BadFormulaReportsItsSyntaxError()
        {
            using var t = new TestDb();
            var table = t.AddTable("商品", ("単価", DataType.Number, null));

            // As FormulaSetting.ParseExpression parses what the formula window holds.
            ExpressionResult result;
            // Parsing reads the schema, so it runs under the access lock.
            using (t.Db.BeginAccessLock())
            {
                var position = new BandPosition(table, table.GetRootBand());
                result = ExpressionParserSelector.ForType(ExpressionType.CalculationDataType, position, new RefTableDictionary(table), t.Db)
                    .Parse("[単価] * ", null);
            }

            Assert.True(result.HasError);
            Assert.Equal(CalculationException.ErrorType.InvalidSyntax, result.Errors[0].Type);
        }

        [Fact]
        public void StandardEditionRefusesTheRecordPastItsLimit()
        {
            var restriction = Restriction.GetStandard();
            using var t = new TestDb(restriction);
            var table = t.AddTable("顧客", ("名前", DataType.ShortText, null));
            // Exactly TotalRecordCount records fill the limit. The next one is refused.
            var rows = Enumerable.Range(0, restriction.TotalRecordCount).Select(i => new object[] { "n" + i }).ToArray();
            t.AddRecords(table, new[] { "名前" }, rows);

            var e = Assert.Throws<RestrictionException>(() => t.AddRecords(table, new[] { "名前" }, new object[] { "over" }));

            Assert.Equal(Restriction.Type.TotalRecordCount, e.RestrictionType);
            // The refused add leaves the stored count at the limit.
            Assert.Equal(restriction.TotalRecordCount, t.Db.FindTable("顧客").GetAllRecordIdList().Count);
        }

        [Fact]
        public void UniqueFieldRefusesADuplicateValue()
        {
            using var t = new TestDb();
            var table = t.AddTable("注文", (table, fields) => fields[0].IsUniq = true, ("番号", DataType.Number, null));
            t.AddRecords(table, new[] { "番号" }, new object[] { 1d });

            var e = Assert.Throws<UniqErrorException>(() => t.AddRecords(table, new[] { "番号" }, new object[] { 1d }));

            Assert.Equal(1d, e.ErrorValue);
            // The duplicate is refused and nothing is added.
            Assert.Single(t.Db.FindTable("注文").GetAllRecordIdList());
        }

        [Fact]
        public void EditLockHeldByOneTransactionRefusesAnother()
        {
            using var t = new TestDb();
            var table = t.AddTable("顧客", ("名前", DataType.ShortText, null));
            t.AddRecords(table, new[] { "名前" }, new object[] { "山田" });
            var id = t.Db.FindTable("顧客").GetAllRecordIdList().Single();

            // The first lock on the record is granted while nothing else holds it.
            var first = t.Db.EditLockAsync(table.Id, id).Result;
            // A lock the client lock manager refuses comes back as no task at all.
            var second = t.Db.EditLockAsync(table.Id, id);

            Assert.True(first.IsSuccess);
            Assert.Null(second);
            t.Db.EditUnlockAsync(first.LockNo).Wait();
            // Once unlocked, the record can be locked again.
            Assert.True(t.Db.EditLockAsync(table.Id, id).Result.IsSuccess);
        }
    }
}
