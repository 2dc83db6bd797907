using System.Linq;
using DataStructure;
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
            t.AddRecords(table, new[] { "名前", "金額" }, new object[] { "山田", 1200d }, new object[] { "佐藤", 80d });

            t.Reopen();

            Assert.Equal(new object[] { "山田", "佐藤" }, t.Column(table, "名前"));
            Assert.Equal(new object[] { 1200d, 80d }, t.Column(table, "金額"));
        }
    }
}
