using System.Linq;
using Brirarel.Tests.DataStructure;
using DataStructure;
using Main.LayoutKeeping;
using UiSupporting.DataGrid;
using Xunit;

namespace Brirarel.Tests.Card
{
    /// <summary>
    /// Record list layouts kept per table: stored in the database's data store and found again by
    /// table, id and name.
    /// </summary>
    public class TableLayoutTests
    {
        /// <summary>
        /// Named layouts are looked up by table and id, or by table and name. Saving under an
        /// existing id replaces that layout.
        /// </summary>
        [Fact]
        public void TableLayoutsAreKeptInTheDataStore()
        {
            using var t = new TestDb();
            var table = t.AddTable("顧客", ("名前", DataType.ShortText, null));
            var baseLayout = new TableLayoutContent.LayoutContent { Position = RecordPosition.Last };
            baseLayout.SetBaseLayout();
            var tableContent = new TableLayoutContent.TableContent { Table = table.Id.Value, BaseLayout = baseLayout };
            tableContent.UpdateNamedLayoutContent(new TableLayoutContent.LayoutContent { Id = 7, Name = "b", IsDefaultExpanded = true });
            // Id 5 ("a") is added after id 7 ("b"), so the ordered result below is not insertion
            // order.
            tableContent.UpdateNamedLayoutContent(new TableLayoutContent.LayoutContent { Id = 5, Name = "a" });
            // A layout saved again under its id replaces the old one.
            tableContent.UpdateNamedLayoutContent(new TableLayoutContent.LayoutContent { Id = 7, Name = "b", IsDefaultExpanded = false });
            var content = new TableLayoutContent();
            content.AddTableContent(tableContent);

            // Stored under a key and a number. Reopen makes the reads below come from what was
            // written, not from memory.
            t.Db.GetDataStore().SetContent("table-layout-test", 99, content);
            t.Reopen();
            var loaded = t.Db.GetDataStore().GetContent<TableLayoutContent>("table-layout-test", 99);
            var loadedTable = loaded.FindTableContent(table.Id);

            Assert.True(loadedTable.BaseLayout.IsBaseLayout);
            Assert.Equal(RecordPosition.Last, loadedTable.BaseLayout.Position);
            Assert.Equal(new[] { "a", "b" }, loadedTable.GetOrderedNamedLayouts().Select(l => l.Name));
            Assert.False(loaded.FindNamedLayoutContent(table.Id, 7).IsDefaultExpanded);
            // "a" was saved with only an id and a name, so it holds no content.
            Assert.False(loadedTable.FindNamedLayoutContent("a").HasContent());

            // Delete returns true only when a layout was removed. Deleting the same id again gives
            // false.
            Assert.True(loaded.Delete(table.Id, 7));
            Assert.Null(loaded.FindNamedLayoutContent(table.Id, 7));
            Assert.False(loaded.Delete(table.Id, 7));
        }
    }
}
