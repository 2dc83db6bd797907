using System;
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
            var setting = new CreationSetting(new DbCreationData { UseDefinedTables = true });
            DbCreator.CreateTables(t.Db, setting);

            var customer = t.Db.FindTable(CreationTable.Customer.Name());
            t.AddRecords(customer, new[] { DbCreator.名前, DbCreator.生年月日 }, new object[] { "a", new DateTime(1990, 7, 15) });
            t.Reopen();

            Assert.NotNull(t.Db.FindValueList(CreationValueList.Gender.Name()));
            Assert.Equal(t.Db.FindValueList(CreationValueList.Gender.Name()).Id,
                t.Db.FindTable(CreationTable.Customer.Name()).FindRootField(DbCreator.性別).ValueListId);
            Assert.Equal(new object[] { 7d }, t.Column(customer, DbCreator.誕生月));
        }
    }
}
