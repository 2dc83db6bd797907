using System;
using System.Linq;
using Brirarel.Tests.DataStructure;
using DataStructure;
using Main.DbCreation;
using Xunit;

namespace Brirarel.Tests.DbJobs
{
    /// <summary>A database built by DbCreator.CreateTables from the wizard's template tables.</summary>
    public class DbTemplateTests
    {
        [Fact]
        public void TemplateDatabaseOpensWithItsTablesAndComputesItsCalculations()
        {
            using var t = new TestDb();
            var setting = new CreationSetting(new DbCreationData { UseDefinedTables = true, OrderTable = true });
            DbCreator.CreateTables(t.Db, setting);

            var customer = t.Db.FindTable(CreationTable.Customer.Name());
            // Born in July, so 誕生月 is expected to be 7.
            t.AddRecords(customer, new[] { DbCreator.名前, DbCreator.生年月日 }, new object[] { "a", new DateTime(1990, 7, 15) });
            // One order of two lines for that customer; 顧客 and 商品 refer to 注文 in formulas made before it.
            var order = t.Db.FindTable(CreationTable.Order.Name());
            var band = order.FindBand(DbCreator.Band明細);
            t.Edit(transaction =>
            {
                var record = order.CreateRecord();
                transaction.AddingRecord(order.Id, record);
                // Refers to the only customer, by its record id.
                record.AddValueAuto(order.FindRootField(DbCreator.顧客), t.Db.FindTable(customer.Name).GetAllRecordIdList()[0]);
                foreach (var (price, count) in new[] { (100d, 2d), (150d, 1d) })
                {
                    var row = band.CreateRecord();
                    record.GetChildTable(band.Id).AddRecord(row, true);
                    row.AddValueAuto(band.FindField(DbCreator.単価), price);
                    row.AddValueAuto(band.FindField(DbCreator.数量), count);
                }
            });
            // All values below are checked after reloading from disk.
            t.Reopen();

            Assert.NotNull(t.Db.FindValueList(CreationValueList.Gender.Name()));
            Assert.Equal(t.Db.FindValueList(CreationValueList.Gender.Name()).Id,
                t.Db.FindTable(CreationTable.Customer.Name()).FindRootField(DbCreator.性別).ValueListId);
            Assert.Equal(new object[] { 7d }, t.Column(customer, DbCreator.誕生月));
            Assert.Equal(new object[] { 350d, 35d, 385d }, new[] { DbCreator.小計, DbCreator.消費税, DbCreator.合計 }.Select(name => t.Column(order, name)[0]));
            // The customer's only order gives 注文総額 = 385.
            Assert.Equal(new object[] { 385d }, t.Column(customer, DbCreator.注文総額));
        }
    }
}
