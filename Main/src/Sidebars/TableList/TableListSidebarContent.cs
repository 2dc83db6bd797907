/*
 * Per sidebar table node: an int table key and whether it is expanded.
 */
namespace Main.Sidebars.TableList
{
    public class TableListSidebarContent
    {
        public TableNodeContent[] TableNodes { get; set; }

        public class TableNodeContent
        {
            public int Table { get; set; }
            public bool IsExpanded { get; set; }
        }
    }
}
