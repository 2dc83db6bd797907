/*
 * Shows a space's permission groups as a tree and lets the user duplicate, edit, move and delete
 * groups, then saves them to the share-space service. On load it fetches the permissions and
 * builds the node tree in Setup, then fetches the space property and users and maps each user to a
 * group in the tree. Tree selection drives the two grids and the user list through
 * UpdateDescription. GetPermissionsContent flattens the tree both for the unsaved-change snapshot
 * taken at load and for the upload. Closing compares the current tree with that snapshot, and
 * _done turns that check off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Infragistics.Controls.Menus;
using Infragistics.DragDrop;
using Infragistics.Windows.DataPresenter;
using Main.Data;
using DataStructure;
using DataStructure.Net;
using Main.Net;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UtilitiesLib.Basic;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.Permissions;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare.Permissions
{
    /// <summary>
    /// PermissionsGroupWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PermissionsGroupWindow : Window
    {
        /// <summary>
        /// Shared UI services; this window also uses it for messages, web links and server response
        /// handling.
        /// </summary>
        private readonly UiGlobal _uiGlobal;
        private readonly SpaceId _spaceId;
        /// <summary>
        /// An empty id means the window was opened without a database, so the DB tab, DB grid and
        /// DB records stay unused.
        /// </summary>
        private readonly DbId _shareDbId;
        private bool HasDbData => !_shareDbId.IsEmpty;

        private MainContainer Main => _uiGlobal.Container<MainContainer>();

        private readonly ShareSpaceApiHelper _apiHelper;

        private readonly UiLocker _uiLocker;

        /// <summary>
        /// Read from the service only when the GetInfo call succeeds; until then the space grid
        /// getter receives null.
        /// </summary>
        private ShareSpaceProperty _spaceProperty;
        private UsersInfo _usersInfo;
        /// <summary>
        /// Maps each group in the tree to its users, sorted by display name; it is rebuilt after a
        /// load and after every delete.
        /// </summary>
        private Dictionary<PermissionsGroupId, List<SpaceUser>> _userDic;
        /// <summary>
        /// Root groups of the tree, which is also the tree's ItemsSource; children hang off each
        /// node.
        /// </summary>
        private readonly List<PermissionsGroupViewNode> _nodeList = new List<PermissionsGroupViewNode>();
        /// <summary>
        /// Highest group id handed out so far; Setup replaces it with the server's value, and each
        /// duplicate adds one before using it.
        /// </summary>
        private int _lastId = PermissionsGroupId.NormalMin.Value;
        private long _timeStamp;
        /// <summary>
        /// Snapshot of the tree as loaded, compared on closing to detect unsaved changes; it stays
        /// null if loading never reached Setup.
        /// </summary>
        private PermissionsContent _permissionsOrg;

        /// <summary>
        /// Set while a node drag is in progress so the window cannot close in the middle of a move.
        /// </summary>
        private bool _isNodeDragging;

        /// <summary>
        /// When true, WindowClosing skips the unsaved-change prompt; the error paths, the load
        /// failure and Exit set it.
        /// </summary>
        private bool _done;

        public PermissionsGroupWindow(UiGlobal uiGlobal, SpaceId spaceId, DbId shareDbId)
        {
            this.InitializeComponent();

            this._uiGlobal = uiGlobal;
            this._spaceId = spaceId;
            this._shareDbId = shareDbId;

            _apiHelper = new ShareSpaceApiHelper(new NetHelper());

            this._uiLocker = new UiLocker(this.MainGrid);

            this.UsageHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.product-help.example/_permissions/"));
            this.DbShareHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.product-help.example/_share_step/"));
            this.UsersHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.product-help.example/_users/"));

            // A space id is required: with none, the error is shown and the constructor returns
            // before any handler is wired, so no load, save or close check happens.
            if (spaceId.IsEmpty)
            {
                this.ShowError(ErrorType.StandaloneDb);
                return;
            }

            if (HasDbData)
            {
                this.ContentsTabControl.SelectedItem = this.DbTabItem;
            }

            SetLayout(this.DataTree.GlobalNodeLayouts);

            ControlUtility.SetupDataGrid(this.SpaceDataGrid, DataGridSettingMode.Base);
            SetupLayout(this.SpaceDataGrid.FieldLayouts);

            ControlUtility.SetupDataGrid(this.DbDataGrid, DataGridSettingMode.Base);
            SetupLayout(this.DbDataGrid.FieldLayouts);

            // The DB usage note shows only when no database is given.
            this.DbUsageBorder.Visibility = this.HasDbData ? Visibility.Collapsed : Visibility.Visible;

            this.Loaded += this.WindowLoaded;

            this.DataTree.PreviewKeyDown += DataTreePreviewKeyDown;

            this.DataTree.ActiveNodeChanged += (a, b) => UpdateDescription();

            this.DataTree.NodeDraggingStart += this.DataTreeNodeDraggingStart;
            this.DataTree.NodeDragDrop += this.DataTreeNodeDragDrop;
            this.DataTree.NodeDragEnd += this.DataTreeNodeDragEnd;

            this.DataTree.MouseDoubleClick += this.DataTreeMouseDoubleClick;
            this.SpaceDataGrid.MouseDoubleClick += this.DataGridMouseDoubleClick;
            this.DbDataGrid.MouseDoubleClick += this.DataGridMouseDoubleClick;

            this.DuplicateButton.Click += this.DuplicateButtonClick;
            this.EditButton.Click += this.EditButtonClick;
            this.DeleteButton.Click += this.DeleteButtonClick;

            // OK saves and closes only when the server accepts the save; otherwise the window
            // stays open.
            this.OkButton.Click += (a, b) => this.SendAndExit();

            this.Closing += this.WindowClosing;
        }

        /// <summary>
        /// Puts the window into a read-only error state: it shows the message, hides the loading
        /// pane, disables the buttons and sets _done so that closing never compares against the
        /// snapshot that was never taken.
        /// </summary>
        private void ShowError(ErrorType errorType)
        {
            StringBuilder sb = new StringBuilder();

            switch (errorType)
            {
                case ErrorType.StandaloneDb:
                    sb.Append("この機能を使うにはデータベースを共有スペースに保存して、ユーザー管理を有効にして下さい。");
                    break;
                case ErrorType.NotUserControl:
                    sb.Append("この機能を使うにはユーザー管理を有効にして下さい。");
                    // With no user management in place, the help link about sharing the database
                    // is hidden.
                    this.DbShareHelpLink.Visibility = Visibility.Collapsed;
                    break;
                default:
                    // Only the two listed error types are handled.
                    throw new ArgumentOutOfRangeException(nameof(errorType), errorType, null);
            }

            sb.Append("ユーザー毎にアクセス出来る対象を設定出来るようになります。");

            this.MessageTextBlock.Text = sb.ToString();

            this.ErrorBorder.Visibility = Visibility.Visible;
            this.InitializingMsgPane.IsShown = false;
            this.ButtonPanel.IsEnabled = false;
            this.OkButton.IsEnabled = false;

            this._done = true;
        }

        private static void SetLayout(GlobalNodeLayoutCollection layouts)
        {
            // Binds tree nodes to PermissionsGroupViewNode, showing Name, tracking IsExpanded, and
            // making every node both draggable and a drop target; the handlers below then restrict
            // moves involving root nodes.
            layouts.Add(new NodeLayout 
            {
                Key = "PermissionsGroupViewNode",
                DisplayMemberPath = "Name",
                TargetTypeName = "PermissionsGroupViewNode",
                IsExpandedMemberPath = "IsExpanded",
                IsDraggable = true,
                IsDropTarget = true,
            });
        }

        /// <summary>
        /// Gives a grid two columns, Item and Text, with Text sized to its content; both grids get
        /// the same layout.
        /// </summary>
        private static void SetupLayout(FieldLayoutCollection fieldLayouts)
        {
            FieldLayout layout = new FieldLayout();

            var f = new DataGridFieldSet<PermissionsTextViewRecord>(layout.Fields);
            f.CreateField(nameof(PermissionsTextViewRecord.Item));
            f.CreateField(nameof(PermissionsTextViewRecord.Text)).Width = FieldLength.Auto;

            fieldLayouts.Add(layout);
        }

        /// <summary>
        /// Loads the permissions, then the space property and the users, all while the UI is
        /// locked. A network failure closes the window.
        /// </summary>
        private async void WindowLoaded(object sender, RoutedEventArgs e)
        { 
            try
            {
                using (this._uiLocker.Lock())
                {
                    var request = new ShareSpaceRequest { TargetSpace = this._spaceId.Value };
                    ShareSpaceResponse response = await _apiHelper.RunAsync(ShareSpaceCommand.GetPermissions, request);
                    // A rejected permissions request is treated as user management not being
                    // enabled, so the window switches to the error state.
                    if (!_uiGlobal.ProcessResponse(response, "アクセス権"))
                    {
                        this.ShowError(ErrorType.NotUserControl);
                        return;
                    }

                    // Setup must run before the users are mapped, because UpdateUserDictionary
                    // walks the nodes that Setup builds.
                    this.Setup(response.Permissions);

                    if (_spaceProperty == null || _usersInfo == null || _userDic == null)
                    {
                        var response_prop = await _apiHelper.RunAsync(ShareSpaceCommand.GetInfo);
                        var response_user = await _apiHelper.RunAsync(ShareSpaceCommand.GetUsersInfo, new ShareSpaceRequest { TargetSpace = this._spaceId.Value });

                        // When the property request fails, the users are not read either, so the
                        // user list stays empty.
                        if (_uiGlobal.ProcessResponse(response_prop, "取得失敗"))
                        {
                            _spaceProperty = ShareSpacePropertyExtensions.FindShareSpaceProperty(response_prop.Result?.ShareSpaces, this._spaceId);

                            if (response_user?.Users != null && !response_user.HasError)
                            {
                                _usersInfo = response_user.Users;
                                this.UpdateUserDictionary();
                            }
                            else
                            {
                                this._uiGlobal.ShowMessage("ユーザー情報を取得出来ませんでした。ユーザー管理機能の状態や利用者数を確認してください。", "取得失敗", MessageBoxButton.OK);
                            }
                        }
                    }

                    // Fills the grids for whatever node is active; with none, the no-selection
                    // messages are shown.
                    this.UpdateDescription();

                    this.InitializingMsgPane.IsShown = false;
                    this.ContentsTabControl.Visibility = Visibility.Visible;
                }
            }
            catch (NetHelperException ne)
            {
                this._uiGlobal.ShowMessage(ne.Message + "\r\n\r\nネットワーク状態を確認して下さい。", "取得失敗", MessageBoxButton.OK);
                this._done = true;
                this.Close();
            }
        }

        /// <summary>
        /// Rebuilds the node tree from the flat lists the server returns. Db entries are matched to
        /// Space entries by group id. A node with an empty parent id becomes a root, and any other
        /// node is attached only if its parent came earlier in the array; otherwise it is left out
        /// of the tree. The snapshot is taken from the rebuilt tree so that the close check
        /// compares like with like.
        /// </summary>
        private void Setup(PermissionsContent permissions)
        {
            this._timeStamp = permissions.TimeStamp;
            this._lastId = permissions.LastGroupId;

            SpacePermissionsContent[] spaces = permissions.Space ?? new SpacePermissionsContent[0];

            // ToDictionary throws if two Db entries share a group id.
            Dictionary<PermissionsGroupId, DbPermissionsContent> dbs =
                permissions.Db?
                    .ToDictionary(c => c.GetGroupId())
                ?? new Dictionary<PermissionsGroupId, DbPermissionsContent>();

            var dic = new Dictionary<PermissionsGroupId, PermissionsGroupViewNode>();

            _nodeList.Clear();

            foreach (SpacePermissionsContent spaceContent in spaces)
            {
                PermissionsGroupId groupId = spaceContent.GetGroupId();
                PermissionsGroupId parentGroupId = spaceContent.GetParentGroupId();

                DbPermissionsContent dbContent = null;
                // A group with no Db entry gets a null DbContent.
                dbs?.TryGetValue(groupId, out dbContent);

                var viewNode = new PermissionsGroupViewNode(spaceContent, dbContent);
                dic[groupId] = viewNode;

                if (parentGroupId.IsEmpty)
                {
                    _nodeList.Add(viewNode);
                }
                else if(dic.TryGetValue(parentGroupId, out var parentNode))
                {
                    parentNode.AddChild(viewNode);
                }
            }

            this.DataTree.ItemsSource = _nodeList;

            _permissionsOrg = GetPermissionsContent();
        }

        /// <summary>
        /// Assigns each live user to a group that exists in the tree. Any group from AllGroups that
        /// is not in the tree remains in deadDic, and the finder uses the live groups and those
        /// leftover groups to resolve a user's group id to a group in the tree. Users are grouped
        /// by that id and sorted by display name with a culture-aware compare. If no live users are
        /// known, the map ends up empty rather than null.
        /// </summary>
        private void UpdateUserDictionary()
        {
            Dictionary<PermissionsGroupId, List<SpaceUser>> dic = new Dictionary<PermissionsGroupId, List<SpaceUser>>();

            if (_usersInfo?.AliveUsers != null)
            {
                var aliveList = new List<IGroupRelation>();

                Dictionary<PermissionsGroupId, GroupInfo> deadDic =
                    _usersInfo.AllGroups?
                        .ToDictionary(g => g.GetGroupId())
                    ?? new Dictionary<PermissionsGroupId, GroupInfo>();

                TraverseNode(_nodeList, node =>
                {
                    deadDic.Remove(node.Id);
                    aliveList.Add(node.SpaceContent);
                });

                var finder = new GroupIdFinder(aliveList, deadDic.Values);

                foreach (SpaceUser user in _usersInfo.AliveUsers)
                {
                    PermissionsGroupId id = finder.GetAliveGroupId(user.GetGroupId());

                    if (!dic.TryGetValue(id, out var userList))
                    {
                        dic[id] = userList = new List<SpaceUser>();
                    }

                    userList.Add(user);
                }

                foreach (var userList in dic.Values)
                {
                    userList.Sort((user1, user2) => string.Compare(user1.GetDisplayName(), user2.GetDisplayName()));
                }
            }

            _userDic = dic;
        }

        /// <summary>
        /// Walks depth first in pre-order, so each parent is visited before its children.
        /// </summary>
        private static void TraverseNode(IEnumerable<PermissionsGroupViewNode> nodeList, Action<PermissionsGroupViewNode> action)
        {
            foreach (var node in nodeList)
            {
                action(node);
                TraverseNode(node.Children, action);
            }
        }

        /// <summary>
        /// Refreshes both grids and the user list from the active tree node. The DB grid is filled
        /// only when a database is present; otherwise it keeps whatever it showed before.
        /// </summary>
        private void UpdateDescription()
        {
            PermissionsGroupViewNode viewNode = GetActiveViewNode();

            if (viewNode == null)
            {
                this.SpaceDataGrid.DataSource = null;
                this.SpaceNothingTextBlock.Visibility = Visibility.Collapsed;
                this.SpaceNoSelectionTextBlock.Visibility = Visibility.Visible;

                this.DbDataGrid.DataSource = null;
                this.DbNothingTextBlock.Visibility = Visibility.Collapsed;
                this.DbNoSelectionTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                // The records come from GetAllContent rather than the node's own content.
                var (spaceContent, dbContent) = viewNode.GetAllContent();

                var spaceGetter = new SpacePermissionsContentRecordGetter(this._spaceProperty);
                var spaceRecords = spaceGetter.GetViewRecords(spaceContent);
                this.SpaceDataGrid.DataSource = spaceRecords;
                this.SpaceNothingTextBlock.Visibility = spaceRecords.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
                this.SpaceNoSelectionTextBlock.Visibility = Visibility.Collapsed;

                if (HasDbData)
                {
                    var dbGetter = new DbPermissionsContentRecordGetter(this.Main);
                    var dbRecords = dbGetter.GetViewRecords(dbContent);
                    this.DbDataGrid.DataSource = dbRecords;
                    this.DbNothingTextBlock.Visibility = dbRecords.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
                    this.DbNoSelectionTextBlock.Visibility = Visibility.Collapsed;
                }
            }

            this.UsersTextBox.Text = GetUsersText(viewNode);
        }

        /// <summary>
        /// Returns the users mapped to the node as a comma-separated list, or an empty string when
        /// nothing is selected, users were not loaded, or the group has no users.
        /// </summary>
        private string GetUsersText(PermissionsGroupViewNode viewNode)
        {
            if (viewNode == null)
            {
                return "";
            }

            if (this._userDic == null || !this._userDic.TryGetValue(viewNode.Id, out List<SpaceUser> list))
            {
                return "";
            }

            return string.Join(", ", list.Select(u => u.GetDisplayName()));
        }

        /// <summary>
        /// The dragging flag is set before the type checks so that closing stays blocked for any
        /// drag; only a root-level drag is cancelled, and that clears the flag again.
        /// </summary>
        private void DataTreeNodeDraggingStart(object sender, DragDropStartEventArgs e)
        {
            _isNodeDragging = true;

            if (!(e.Data is XamDataTreeNode node)) return;
            if (!(node.Data is PermissionsGroupViewNode viewNode)) return;

            if (viewNode.Parent == null)
            {
                e.Cancel = true;
                _isNodeDragging = false;
                this._uiGlobal.ShowMessage("最上位の項目は移動出来ません。");
            }
        }

        /// <summary>
        /// A drop inside any node is allowed. A drop before or after a root would create a new
        /// root, so it is marked handled and refused.
        /// </summary>
        private void DataTreeNodeDragDrop(object sender, TreeDropEventArgs e)
        {
            if (e.DropDestination == TreeDropDestination.Inside) return;

            if (!(e.DragDropEventArgs.DropTarget is XamDataTreeNodeControl control)) return;
            if (!(control.Node?.Data is PermissionsGroupViewNode viewNode)) return;

            if (viewNode.Parent == null)
            {
                e.Handled = true;
                this._uiGlobal.ShowMessage("最上位へは移動出来ません。");
            }
        }

        /// <summary>
        /// After any drag the parent links are reapplied from every root so that Parent, which the
        /// root-only rules read, matches the tree the control now shows. The dragged node is then
        /// reselected.
        /// </summary>
        private void DataTreeNodeDragEnd(object sender, DragDropEventArgs e)
        {
            _isNodeDragging = false;

            var node = e.Data as XamDataTreeNode;

            foreach (var viewNode in _nodeList)
            {
                viewNode.UpdateParent(null);
            }

            if (node != null)
            {
                node.IsActive = true;
                node.IsSelected = true;
            }
        }

        private void DataTreeMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var viewNode = ControlUtility.GetTreeNode(e.OriginalSource)?.Data as PermissionsGroupViewNode;
            OpenPermissionsSettingWindow(viewNode);
        }

        private void DataGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            PermissionsGroupViewNode viewNode = GetActiveViewNode();
            OpenPermissionsSettingWindow(viewNode);
        }

        /// <summary>
        /// Opens the editor for one group. Only non-root groups can be renamed or deleted. The
        /// editor also gets the inherited parent content and which tab is showing. Only on OK is
        /// the node's content replaced and the grids refreshed; the user map is left unchanged.
        /// </summary>
        private void OpenPermissionsSettingWindow(PermissionsGroupViewNode viewNode)
        {
            if (viewNode == null) return;

            bool canRename = viewNode.Parent != null;
            bool canDelete = viewNode.Parent != null;

            var (parentSpaceContent, parentDbContent) = viewNode.GetAllParentContent();

            var permWindow = new PermissionsSettingWindow(
                _uiGlobal, 
                _spaceId, 
                _spaceProperty,
                canRename, 
                canDelete, 
                HasDbData, 
                IsDbContentsActive(),
                viewNode.SpaceContent, 
                viewNode.DbContent, 
                parentSpaceContent, 
                parentDbContent)
                { 
                Owner = this 
            };

            if (permWindow.ShowDialog() != true) return;

            viewNode.UpdateContents(permWindow.SpaceContent, permWindow.DbContent);

            this.UpdateDescription();
        }

        private bool IsDbContentsActive()
        {
            return Equals(this.ContentsTabControl.SelectedItem, this.DbTabItem);
        }

        /// <summary>
        /// Adds a child under the selected group, not a sibling. The child takes the next id, a
        /// derived name and empty content, and it gets a Db entry only when the selected node has
        /// one. The new tree node is then made active so the grids show it.
        /// </summary>
        private void DuplicateButtonClick(object sender, RoutedEventArgs e)
        {
            PermissionsGroupViewNode viewNode = GetActiveViewNode();

            if (viewNode == null)
            {
                this._uiGlobal.ShowMessage("複製対象を選択して下さい。", "複製");
                return;
            }

            int newId = ++this._lastId;

            var sc = new SpacePermissionsContent
            {
                Id = newId,
                ParentId = viewNode.SpaceContent.Id,
                Name = GetNewNodeName(viewNode.Name, viewNode.Children),
            };

            var dc = viewNode.DbContent == null
                ? null
                : new DbPermissionsContent
                {
                    Id = newId,
                };

            var newNode = new PermissionsGroupViewNode(sc, dc);

            viewNode.AddChild(newNode);

            var newTreeNode = this.DataTree.GetNodesFromItems(new object[] { newNode }, true).FirstOrDefault();

            if (newTreeNode != null)
            {
                newTreeNode.IsActive = true;
                newTreeNode.IsSelected = true;
            }
        }

        /// <summary>
        /// Matches names that end in a hyphen and digits and captures those digits.
        /// </summary>
        private static readonly Regex SerialNameRegex = new Regex(@".*\-(?<num>\d+)$", RegexOptions.Compiled);

        /// <summary>
        /// Picks a suffix one above the largest trailing number among the siblings, counting from
        /// 1, and siblings of any base name count. Example: siblings "A-2", "B-5" and "C" give num
        /// 5, so baseName "Sales" becomes "Sales-6"; with no children the result is "Sales-2".
        /// </summary>
        private static string GetNewNodeName(string baseName, ICollection<PermissionsGroupViewNode> siblingNodes)
        {
            int num = 1;

            if (siblingNodes != null && siblingNodes.Count > 0)
            {
                foreach (PermissionsGroupViewNode node in siblingNodes)
                {
                    string nameH = node.Name.ToHankaku();

                    Match match = SerialNameRegex.Match(nameH);
                    if (match.Success)
                    {
                        num = Math.Max(num, match.Groups["num"].Value.GetInt(false));
                    }
                }
            }

            return $"{baseName}-{num+1}";
        }

        private void EditButtonClick(object sender, RoutedEventArgs e)
        {
            PermissionsGroupViewNode viewNode = GetActiveViewNode();

            if (viewNode == null)
            {
                this._uiGlobal.ShowMessage("編集対象を選択して下さい。", "編集");
                return;
            }

            OpenPermissionsSettingWindow(viewNode);
        }

        /// <summary>
        /// Delete on a node that is not being edited routes through DeleteGroup; when the delete
        /// does not happen, the key is marked handled so the tree takes no further action on it.
        /// </summary>
        private void DataTreePreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                XamDataTreeNode node = this.DataTree.ActiveNode;

                if (node != null && !node.IsEditing)
                {
                    var viewNode = node.Data as PermissionsGroupViewNode;
                    if(!DeleteGroup(viewNode))
                    {
                        e.Handled = true;
                    }
                }
            }
        }

        private void DeleteButtonClick(object sender, RoutedEventArgs e)
        {
            PermissionsGroupViewNode viewNode = GetActiveViewNode();
            DeleteGroup(viewNode);
        }

        /// <summary>
        /// Returns true only when the node was removed. A null node or a root is refused with a
        /// message, and the user must confirm. Removing the node drops its whole subtree from the
        /// tree, and the user map is then rebuilt so that users of removed groups are mapped again.
        /// </summary>
        private bool DeleteGroup(PermissionsGroupViewNode viewNode)
        {
            if (viewNode == null)
            {
                this._uiGlobal.ShowMessage("削除対象を選択して下さい。", "削除");
                return false;
            }

            if (viewNode.Parent == null)
            {
                _uiGlobal.ShowMessage("最上位の項目は削除出来ません。", "削除");
                return false;
            }

            if (this._uiGlobal.ShowMessage("「" + viewNode.Name + "」を削除します。よろしいですか？", 
                    "削除", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
            {
                return false;
            }

            viewNode.Parent.Children.Remove(viewNode);

            this.UpdateUserDictionary();

            return true;
        }

        /// <summary>
        /// Closing during a drag is always cancelled, and a window in the _done state closes
        /// without any check. Otherwise the tree is compared with the loaded snapshot. If it
        /// changed, Cancel keeps the window open and No closes without saving. Yes also cancels
        /// this close and queues SendAndExit to run after the handler returns; that path closes
        /// again through Exit with _done set.
        /// </summary>
        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isNodeDragging)
            {
                e.Cancel = true;
                return;
            }

            if (this._done) return;

            PermissionsContent permissions = GetPermissionsContent();

            if (!permissions.Space.SerializingCompare(_permissionsOrg.Space)
                || !permissions.Db.SerializingCompare(_permissionsOrg.Db))
            {
                var ret =this._uiGlobal.ShowMessage("内容が変更されています。変更内容を確定しますか？",
                    "確認", MessageBoxButton.YesNoCancel);

                if (ret == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
                else if (ret == MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    this.Dispatcher.BeginInvoke(new Action(this.SendAndExit));
                }
            }
        }

        /// <summary>
        /// Fails before any network call if two groups share a name. The UI stays locked while the
        /// update request is awaited. A network exception propagates to the caller.
        /// </summary>
        private async Task<bool> Send()
        {
            PermissionsGroupViewNode node = CheckNodeName();
            if (node != null)
            {
                this._uiGlobal.ShowMessage($"項目名「{node.Name}」の重複は登録出来ません。",
                    "データエラー", MessageBoxButton.OK);
                return false;
            }

            PermissionsContent permissions = GetPermissionsContent();

            using (this._uiLocker.Lock())
            {
                var request = new ShareSpaceRequest { TargetSpace = this._spaceId.Value, Permissions = permissions };
                ShareSpaceResponse response = await _apiHelper.RunAsync(ShareSpaceCommand.UpdatePermissions, request);

                // A rejected save keeps the window open.
                return _uiGlobal.ProcessResponse(response, "アクセス権");
            }
        }

        /// <summary>
        /// Breadth-first search over the whole tree, so a name must be unique across all groups,
        /// not just among siblings; the comparison is exact. The second node found with a repeated
        /// name is returned, or null when every name is unique.
        /// </summary>
        private PermissionsGroupViewNode CheckNodeName()
        {
            var nameSet = new HashSet<string>();
            var queue = new Queue<PermissionsGroupViewNode>();

            foreach (var viewNode in _nodeList)
            {
                queue.Enqueue(viewNode);
            }

            while (queue.Count > 0)
            {
                var viewNode = queue.Dequeue();

                if (!nameSet.Add(viewNode.Name)) 
                {
                    return viewNode;
                }

                foreach (var child in viewNode.Children)
                {
                    queue.Enqueue(child);
                }
            }

            return null;
        }

        /// <summary>
        /// Closes only when Send reports success. A network error shows a message and leaves the
        /// window open, so the edits are kept.
        /// </summary>
        private async void SendAndExit()
        {
            try
            {
                if (await Send())
                {
                    Exit();
                }
            }
            catch (NetHelperException ne)
            {
                this._uiGlobal.ShowMessage(ne.Message + "\r\n\r\nネットワーク状態を確認して下さい。", "登録失敗", MessageBoxButton.OK);
            }
        }

        private void Exit()
        {
            this._done = true;

            this.Close();
        }

        /// <summary>
        /// Flattens every root's subtree into Space and Db arrays. Each node decides which of its
        /// contents to add. The result also carries the loaded time stamp and the current last id,
        /// so ids handed out by Duplicate are sent along.
        /// </summary>
        private PermissionsContent GetPermissionsContent()
        {
            var spaceConntents = new List<SpacePermissionsContent>();
            var dbContents = new List<DbPermissionsContent>();

            foreach (var node in _nodeList)
            {
                node.GetChangeableContents(spaceConntents, dbContents);
            }

            return new PermissionsContent
            {
                TimeStamp = _timeStamp, 
                LastGroupId = _lastId, 
                Space = spaceConntents.ToArray(), 
                Db = dbContents.ToArray()
            };
        }

        /// <summary>
        /// Returns null when no node is active or the active item is not a group node.
        /// </summary>
        private PermissionsGroupViewNode GetActiveViewNode()
        {
            return this.DataTree.ActiveNode?.Data as PermissionsGroupViewNode;
        }

        private void ShowLockerMessage(object s, MessageEventArgs args)
        {
            this._uiGlobal.ShowMessage(args.Message);
        }

        /// <summary>
        /// Compiled in only for DEBUG builds; otherwise calls to it are removed.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        void DumpNodes()
        {
            foreach (var node in _nodeList)
            {
                DumpNode(node, 0);
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        static void DumpNode(PermissionsGroupViewNode node, int layer)
        {
            string pads = String.Join("", Enumerable.Repeat("| ", layer));
            foreach (var child in node.Children)
            {
                DumpNode(child, layer + 1);
            }
        }

        /// <summary>
        /// Chooses which message ShowError shows.
        /// </summary>
        private enum ErrorType
        {
            StandaloneDb = 0,
            NotUserControl = 1,
        }
    }
}
