using System;
using System.IO;
using System.Linq;
using DataStructure;
using DataStructure.Filter;
using DataStructure.Util;
using Xunit;

namespace Brirarel.Tests.DataStructure
{
    /// <summary>Child bands, auto numbers, value lists and packing, as DbCreator, DemoData and the editors use them.</summary>
    public class FieldFeatureTests
    {
        /// <summary>Orders with a 明細 band, as DbCreator's order table; rows give (単価, 数量) per order.</summary>
        private static ITable Orders(TestDb t, params (double Price, double Count)[][] orders)
        {
            // Each order row's 金額 is 単価 × 数量. 小計 sums 金額 over the order's rows.
            var table = t.AddTable("注文", (table, fields) =>
                TestDb.AddBand(table, "明細", ("単価", DataType.Number, null), ("数量", DataType.Number, null),
                    ("金額", DataType.Calculation, "[単価]*[数量]")),
                ("名前", DataType.ShortText, null), ("小計", DataType.Calculation, "SUM([明細/金額])"));
            t.Edit(transaction =>
            {
                var band = table.FindBand("明細");
                for (int i = 0; i < orders.Length; i++)
                {
                    var record = table.CreateRecord();
                    transaction.AddingRecord(table.Id, record);
                    record.AddValueAuto(table.FindRootField("名前"), "o" + i);
                    var childTable = record.GetChildTable(band.Id);
                    foreach (var (price, count) in orders[i])
                    {
                        var row = band.CreateRecord();
                        childTable.AddRecord(row, true);
                        row.AddValueAuto(band.FindField("単価"), price);
                        row.AddValueAuto(band.FindField("数量"), count);
                    }
                }
            });
            // Fetched again so callers get the table as the database holds it after the edit.
            return t.Db.FindTable("注文");
        }

        [Fact]
        public void FormulaAggregatesAChildBand()
        {
            using var t = new TestDb();
            // Order o0 has rows 100 × 2 and 250 × 1. Order o1 has no rows.
            var table = Orders(t, new[] { (100d, 2d), (250d, 1d) }, new (double, double)[0]);
            // Editing a row of the band through a copy of its order, as ViewRootRecord does.
            t.Edit(transaction =>
            {
                var stored = t.Db.FindTable("注文");
                var band = stored.FindBand("明細");
                var order = stored.GetRecord(stored.GetAllRecordIdList()[0]).Edit();
                // Row 0 is 100 × 2. With 数量 set to 3, 小計 becomes 100 × 3 + 250 × 1 = 550.
                order.GetChildTable(band.Id).GetRecord(0).SetCell(band.FindField("数量").Id, 3d);
                transaction.UpdatingRecord(stored.Id, order);
            });

            t.Reopen();

            // SUM over no rows is empty, not 0.
            Assert.Equal(new object[] { 550d, null }, t.Column(table, "小計"));
        }

        [Fact]
        public void FilterGroupOverAChildBandMatchesAnyOrAllRows()
        {
            using var t = new TestDb();
            // Counts per order: o0 has 5 and 1, o1 has 6, o2 has no rows.
            var table = Orders(t, new[] { (100d, 5d), (250d, 1d) }, new[] { (80d, 6d) }, new (double, double)[0]);
            var band = table.FindBand("明細");
            var count = band.FindField("数量").Id;
            // The child group's condition is 数量 ≥ 5 on the rows of 明細.
            FilterConditionGroup Group(FilterMatchMode mode, bool includeNoRecord) =>
                new FilterConditionGroup(GroupType.Root, table.GetRootBand(), new FilterCondition[0], new[]
                {
                    new FilterConditionGroup(GroupType.ChildBand, band,
                        new[] { FilterCondition.CreateNumber(count, FilterOperator.GreaterEqual, false, 5) },
                        new FilterConditionGroup[0], null, FieldId.Empty, null, FieldId.Empty, mode, includeNoRecord),
                }, null, FieldId.Empty, null, FieldId.Empty, FilterMatchMode.Any, false);

            using (t.Db.BeginAccessLock())
            {
                string[] Names(FilterConditionGroup group) =>
                    table.FilterRecords(group).Select(id => (string)table.GetRecord(id).GetCell(table.FindRootField("名前").Id)).ToArray();

                // Any: o0 (through its row with 5) and o1 match. o2 has no row to match.
                Assert.Equal(new[] { "o0", "o1" }, Names(Group(FilterMatchMode.Any, false)));
                // All: o0 fails on its row with 1. o2 matches only because includeNoRecord is
                // true.
                Assert.Equal(new[] { "o1", "o2" }, Names(Group(FilterMatchMode.All, true)));
            }
        }

        [Fact]
        public void KeyLinkFollowsTheKeyAndSurvivesReopen()
        {
            using var t = new TestDb();
            var customers = t.AddTable("顧客", ("名前", DataType.ShortText, null), ("電話", DataType.ShortText, null));
            t.AddRecords(customers, new[] { "名前", "電話" }, new object[] { "山田", "03-1" }, new object[] { "佐藤", "03-2" });
            // As ChildFieldCreator.AddAutoLink links calls to customers by phone number.
            var calls = t.AddTable("着信", (table, fields) => fields[1].LinkInfo = new LinkFieldInfo
            {
                LinkTableId = customers.Id, IsAutoLink = true, LinkFieldId = customers.FindRootField("電話").Id, SourceFieldId = fields[0].Id,
            }, ("電話", DataType.ShortText, null), ("顧客", DataType.AutoLink, null), ("顧客名", DataType.Calculation, "[顧客//名前]"));
            // "03-9" matches no customer yet, so its name reads null.
            t.AddRecords(calls, new[] { "電話" }, new object[] { "03-2" }, new object[] { "03-9" });
            // A key link may match several records, so the looked-up names come as an array.
            Assert.Equal(new object[] { new[] { "佐藤" }, null }, t.Column(calls, "顧客名"));

            t.Edit(transaction =>
            {
                var stored = t.Db.FindTable("顧客");
                var record = stored.GetRecord(stored.GetAllRecordIdList()[0]).Edit();
                // 山田's phone becomes 03-9. The second call then finds 山田 with no change to the
                // calls.
                record.SetCell(stored.FindRootField("電話").Id, "03-9");
                transaction.UpdatingRecord(stored.Id, record);
            });
            t.Reopen();

            Assert.Equal(new object[] { new[] { "佐藤" }, new[] { "山田" } }, t.Column(calls, "顧客名"));
        }

        [Fact]
        public void FormulaComparesLinkedRecordsWithTheCurrentRecord()
        {
            using var t = new TestDb();
            var products = t.AddTable("商品", ("名前", DataType.ShortText, null));
            t.AddRecords(products, new[] { "名前" }, new object[] { "りんご" }, new object[] { "みかん" });
            var ids = t.Db.FindTable("商品").GetAllRecordIdList();
            var orders = t.AddTable("注文", (table, fields) =>
                TestDb.AddBand(table, "明細", ("商品", DataType.TableLink, null), ("数量", DataType.Number, null))
                    .FindField("商品").LinkInfo = new LinkFieldInfo { LinkTableId = products.Id },
                ("名前", DataType.ShortText, null));
            t.Edit(transaction =>
            {
                var band = orders.FindBand("明細");
                foreach (var rows in new[] { new[] { (ids[0], 2d), (ids[1], 4d) }, new[] { (ids[0], 3d) } })
                {
                    var record = orders.CreateRecord();
                    transaction.AddingRecord(orders.Id, record);
                    foreach (var (product, count) in rows)
                    {
                        var row = band.CreateRecord();
                        record.GetChildTable(band.Id).AddRecord(row, true);
                        row.AddValueAuto(band.FindField("商品"), product);
                        row.AddValueAuto(band.FindField("数量"), count);
                    }
                }
            });

            // As DbCreator's 在庫 of the product table: the rows of the orders naming this product.
            t.AddField("商品", "売数", DataType.Calculation, "SUM(IF([records:注文!商品/明細/商品]=[/], [records:注文!商品/明細/数量], 0))");

            Assert.Equal(new object[] { 5d, 4d }, t.Column(products, "売数"));
        }

        [Fact]
        public void AutoNumbersAdvanceAcrossTransactions()
        {
            using var t = new TestDb();
            var table = t.AddTable("注文", (table, fields) =>
            {
                // As DbCreator sets the order number and the project id.
                fields[1].AutoNumber = new AutoNumberDefinition(1d, null, null, false, 1d);
                // Format "A?????" pads the number to five digits, so 1 gives A00001.
                fields[2].AutoNumber = new AutoNumberDefinition(1d, t.Db, "\"A?????\"", false, 1d);
            }, ("名前", DataType.ShortText, null), ("番号", DataType.Number, null), ("ID", DataType.ShortText, null));

            t.AddRecords(table, new[] { "名前" }, new object[] { "a" }, new object[] { "b" });
            // Reopening between adds shows the counters are kept: "c" gets 3, not 1.
            t.Reopen();
            t.AddRecords(table, new[] { "名前" }, new object[] { "c" });

            Assert.Equal(new object[] { 1d, 2d, 3d }, t.Column(table, "番号"));
            Assert.Equal(new object[] { "A00001", "A00002", "A00003" }, t.Column(table, "ID"));
        }

        [Fact]
        public void ValueListChangeReachesTheFieldsOfRecords()
        {
            using var t = new TestDb();
            // The list must exist first, so its id can be set on the 性別 field.
            t.Edit(transaction => transaction.AddingValueList(new ValueListData { Name = "性別", DataType = DataType.ShortText, Values = new[] { "男性", "女性" } }));
            var listId = t.Db.FindValueList("性別").Id;
            var table = t.AddTable("顧客", (table, fields) => fields[1].ValueListId = listId,
                ("名前", DataType.ShortText, null), ("性別", DataType.ShortText, null));
            t.AddRecords(table, new[] { "名前", "性別" }, new object[] { "山田", "男性" });

            // As ValueListEditorWindow commits an edited list.
            t.Edit(transaction => transaction.ChangingValueList(listId, new ValueListData { Name = "性別", DataType = DataType.ShortText, Values = new[] { "男性", "女性", "その他" } }));
            t.Reopen();

            table = t.Db.FindTable("顧客");
            var record = table.GetRecord(table.GetAllRecordIdList().Single());
            var field = table.FindRootField("性別");
            Assert.Equal(new object[] { "男性", "女性", "その他" }, field.GetValueList().GetValues());
            // Changing the list does not rewrite cells already stored.
            Assert.Equal("男性", record.GetCell(field.Id));
        }

        [Fact]
        public void PackFileUnpacksToTheSameDatabase()
        {
            using var t = new TestDb();
            var table = t.AddTable("顧客", ("名前", DataType.ShortText, null), ("金額", DataType.Number, null));
            t.AddRecords(table, new[] { "名前", "金額" }, new object[] { "山田", 1200d });
            var packFile = Path.Combine(t.Dir, "顧客.pack");
            var temp = Directory.CreateDirectory(Path.Combine(t.Dir, "temp")).FullName;

            // As PackingRunner.PackDb and Unpack do.
            t.Db.Pack(new PackArgs
            {
                AppVer = new global::CommonData.VersionInfo(1, 0, 0), DbName = "顧客", TempBaseDir = temp, DbDirSubName = "db",
                GetSummaryAsyncFunc = (dir, summary) => { summary.Tables = 1; return System.Threading.Tasks.Task.CompletedTask; },
                PackFilePath = packFile,
            }).Wait();
            var helper = new PackingHelper();
            var restored = Path.Combine(t.Dir, "restored");
            helper.Unpack(packFile, restored);

            // The summary read from the pack file carries the DbName given to Pack.
            Assert.Equal("顧客", helper.GetSummary(packFile).DbName);
            using var copy = TestDb.OpenAt(restored);
            Assert.Equal(new object[] { "山田" }, copy.Column(copy.Db.FindTable("顧客"), "名前"));
            Assert.Equal(new object[] { 1200d }, copy.Column(copy.Db.FindTable("顧客"), "金額"));
        }

        [Fact]
        public void UnpackRefusesAChangedPackFile()
        {
            using var t = new TestDb();
            var packFile = Path.Combine(t.Dir, "x.pack");
            // This file was not written by Pack. Unpack must refuse it with the user message
            // instead of extracting it.
            File.WriteAllBytes(packFile, new byte[] { (byte)'f', (byte)'p', (byte)'a', (byte)'c', 0, 99, 1, 2, 3, 4, 5, 6, 7, 8 });

            var e = Assert.Throws<PackingException>(() => new PackingHelper().Unpack(packFile, Path.Combine(t.Dir, "r")));

            Assert.Equal("DB梱包ファイルが壊れています。", e.UserMsg);
        }
    }
}
