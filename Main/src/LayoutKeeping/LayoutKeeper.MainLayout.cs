using System.Linq;
using DataStructure;
using DataStructure.Permissions;
using DataStructure.Util;
using Infragistics.Windows.DockManager;
using Main.MainPanes;
using UiSupporting.DockManager;
using UiSupporting.GridSplitter;

namespace Main.LayoutKeeping
{
    /// <summary>
    /// The main window's layout: its position, the sidebar splitter, the open panes with their
    /// contents and the docking of the panes.
    /// </summary>
    public partial class LayoutKeeper
    {
        public bool HasMainLayout => _content.MainLayout != null;

        public void SaveMainLayout(MainWindow window, GridSplitterEx sidebarSplitter, ContentManger contentManager)
        {
            _content.MainLayout = new MainLayoutContent
            {
                Window = GetWindowLayoutContent(window),
                Sidebar = sidebarSplitter.GetLayoutContent(),
                Panes = contentManager.GetContents<IMainPane>()
                    .Select(p => new MainLayoutPaneContent { Name = contentManager.GetPaneName(p), Content = p.GetPaneContent() })
                    .ToArray(),
                DockLayout = contentManager.SerializeLayout(),
            };
        }

        /// <summary>
        /// Opens the kept panes again. Record lists of tables that are gone or not visible are
        /// skipped; the docking is restored only when every pane could be opened.
        /// </summary>
        public void LoadMainLayout(MainWindow window, GridSplitterEx sidebarSplitter, ContentManger contentManager, DbPermissionsHolder dbPermissions)
        {
            var layout = _content.MainLayout;
            if (layout == null)
                return;

            SetWindowLayoutContent(window, layout.Window, true);
            if (layout.Sidebar != null)
            {
                sidebarSplitter.SetLayoutContent(layout.Sidebar);
            }

            var allOpened = true;
            foreach (var pane in layout.Panes ?? new MainLayoutPaneContent[0])
            {
                var contentPane = OpenMainPane(window, pane.Content, dbPermissions);
                if (contentPane == null)
                {
                    allOpened = false;
                    continue;
                }
                if (pane.Name != null)
                {
                    contentPane.Name = pane.Name;
                }
            }

            if (allOpened)
            {
                contentManager.DeserializeLayout(layout.DockLayout);
            }
        }

        private ContentPane OpenMainPane(MainWindow window, MainPaneContent content, DbPermissionsHolder dbPermissions)
        {
            switch (content?.PaneType)
            {
                case MainPaneType.Start:
                    return window.AddStartPane();
                case MainPaneType.TableSelector:
                    return window.AddTableSelectorPane();
                case MainPaneType.RecordList:
                    var db = _mainContainer.Db;
                    var tableId = new IdCreator(db).GetTableId(content.Table);
                    if (!db.TableIds.Contains(tableId) || !dbPermissions.IsTableVisible(tableId, RecordDisplayFormat.Table))
                        return null;
                    var table = db.GetTable(tableId);
                    return table.IsDeleted ? null : window.AddRecordListPane(table, paneContent: content);
                default:
                    return null;
            }
        }
    }

    public partial class LayoutKeeperContent
    {
        public MainLayoutContent MainLayout { get; set; }
    }

    /// <summary>
    /// Saved form of the main window's layout.
    /// </summary>
    public class MainLayoutContent
    {
        public WindowLayoutContent Window { get; set; }
        public GridSplitterExLayoutContent Sidebar { get; set; }
        public MainLayoutPaneContent[] Panes { get; set; }
        public string DockLayout { get; set; }
    }

    /// <summary>
    /// One open pane of the main window and the docking name it had.
    /// </summary>
    public class MainLayoutPaneContent
    {
        public string Name { get; set; }
        public MainPaneContent Content { get; set; }
    }
}
