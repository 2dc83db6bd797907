using System.Linq;
using Brirarel.Tests.DataStructure;
using DataStructure;
using Main.DbCreation;
using Xunit;

namespace Brirarel.Tests.DbJobs
{
    /// <summary>The new-database wizard: the tables a choice brings, and how DbCreator's FieldCreator builds one.</summary>
    public class DbCreationTests
    {
        [Fact]
        public void TemplateChoiceBringsTheLinkedTablesAndLists()
        {
            var setting = new CreationSetting(new DbCreationData { UseDefinedTables = true, OrderTable = true, OrderDriver = true });

            // Sorted by enum value, so the check does not depend on the order GetTableItems
            // returns.
            Assert.Equal(new[] { CreationTable.Staff, CreationTable.OrderCommodity, CreationTable.Customer, CreationTable.Order },
                setting.GetTableItems().Select(i => i.Creation).OrderBy(c => (int)c).ToArray());
            // The driver links the order to a staff table, which needs its kind list.
            Assert.Contains(setting.GetValueListItems(), i => i.Creation == CreationValueList.StaffKind);
            Assert.Contains(setting.GetValueListItems(), i => i.Creation == CreationValueList.OrderCount);

            // Without the defined tables only the CTI call history remains.
            var ctiOnly = new CreationSetting(new DbCreationData { UseCti = true, SaveCallHistory = true, CtiCustom = new CtiCustomCreationSetting() });
            // A CTI-only setting yields just the call history table.
            Assert.Equal(new[] { CreationTable.CallHistory }, ctiOnly.GetTableItems().Select(i => i.Creation).ToArray());
        }

        [Fact]
        public void FieldCreatorMakesTheSortKeyTheCaptionAndResolvesFormulas()
        {
            using var t = new TestDb();
            var setting = new CreationSetting(new DbCreationData());

            // As DbCreator.CreateTables builds each template table.
            var transaction = t.Begin();
            using (t.Db.BeginAccessLock())
            {
                var table = transaction.Db.CreateTable();
                table.Name = "注文";
                // The using block ends before AddingTable, so whatever the creator does on dispose
                // is already in the table when it is added.
                using (var creator = new FieldCreator(table, setting))
                {
                    creator.Add("メモ", DataType.LongText);
                    creator.Add("注文名", isSortKey: true);
                    creator.AddBand("明細").Add("金額", DataType.Number);
                    // Sums 金額 over the rows of the child band 明細.
                    creator.AddCalculation("小計", "SUM([明細/金額])");
                }
                transaction.AddingTable(table);
            }
            t.Db.Commit(transaction);

            var saved = t.Db.FindTable("注文");
            Assert.Equal("注文名", saved.GetField(saved.Schema.CaptionFieldId).Name);
            t.Edit(edit =>
            {
                var record = saved.CreateRecord();
                edit.AddingRecord(saved.Id, record);
                record.AddValueAuto(saved.FindRootField("注文名"), "o1");
                var band = saved.FindBand("明細");
                var rows = record.GetChildTable(band.Id);
                foreach (var amount in new[] { 300d, 50d })
                {
                    var row = band.CreateRecord();
                    rows.AddRecord(row, true);
                    row.AddValueAuto(band.FindField("金額"), amount);
                }
            });
            // Checked after reloading from disk: 300 + 50 = 350.
            t.Reopen();
            Assert.Equal(new object[] { 350d }, t.Column(saved, "小計"));
        }
    }
}
