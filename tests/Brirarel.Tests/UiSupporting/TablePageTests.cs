using System.Collections.Generic;
using System.Linq;
using Brirarel.Tests.DataStructure;
using DataStructure;
using UiSupporting.DataGrid;
using Xunit;

namespace Brirarel.Tests.UiSupporting
{
    /// <summary>
    /// The pages of a record grid (the ViewTable's TablePage): which rows a page shows and where
    /// moving to the next or previous record lands.
    /// </summary>
    public class TablePageTests
    {
        private static (ITable Table, List<RecordId> Ids, List<RecordId> Hidden, TablePage Page) Pages(TestDb t, int recordsInPage)
        {
            var table = t.AddTable("商品", ("名前", DataType.ShortText, null));
            t.AddRecords(table, new[] { "名前" }, new object[] { "a" }, new object[] { "b" }, new object[] { "c" },
                new object[] { "d" }, new object[] { "e" });
            table = t.Db.FindTable("商品");
            var ids = table.GetAllRecordIdList().ToList();
            var hidden = new List<RecordId>();
            var page = new TablePage(table, ids, new AddingRecordPack(), hidden, id => new ViewRootRecord(null, id));
            page.SetRecordsInPage(recordsInPage);
            return (table, ids, hidden, page);
        }

        private static RecordId[] Rows(TablePage page)
        {
            using var rows = page.ListGetEnumerator();
            var list = new List<RecordId>();
            while (rows.MoveNext()) list.Add(rows.Current.RecordId);
            return list.ToArray();
        }

        [Fact]
        public void EachPageShowsItsShareThenTheHiddenRows()
        {
            using var t = new TestDb();
            var (_, ids, hidden, page) = Pages(t, 2);

            Assert.Equal(2, page.GetMaxPage());
            Assert.Equal(new[] { ids[0], ids[1] }, Rows(page));

            // A page beyond the last is taken as the last.
            Assert.True(page.SetCurrentPage(9));
            Assert.Equal(2, page.CurrentPage);
            Assert.True(page.IsLastPage);
            Assert.Equal(new[] { ids[4] }, Rows(page));

            // Hidden rows (kept for the grid's filter) follow every page's rows.
            hidden.Add(ids[0]);
            Assert.Equal(new[] { ids[4], ids[0] }, Rows(page));

            Assert.True(page.SetCurrentPageFromDataIndex(3));
            Assert.Equal(1, page.CurrentPage);
            Assert.Equal(1, page.GetPageIndex(3));
        }

        [Fact]
        public void NextAndPreviousSkipDeletedRecords()
        {
            using var t = new TestDb();
            var (table, ids, _, page) = Pages(t, 2);
            t.Edit(transaction => transaction.DeletingRecords(table.Id, new[] { ids[2] }));

            Assert.Equal(3, page.GetNextDataIndexOfCommittedRecord(true, ids[1]));
            Assert.Equal(1, page.GetNextDataIndexOfCommittedRecord(false, ids[3]));
            Assert.Equal(-1, page.GetNextDataIndexOfCommittedRecord(true, ids[4]));
            // From a new record (no id) the previous record is the last one.
            Assert.Equal(4, page.GetNextDataIndexOfCommittedRecord(false, RecordId.Empty));
        }
    }
}
