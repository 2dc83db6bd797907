/*
 * Shows the database's tables as a tree in which each table node holds child nodes for its saved
 * layouts, and opens record list panes when a node is activated or clicked. Data-change
 * notifications and layout-manager events rebuild the tree through UpdateViewNode. That rebuild is
 * put off while a node is in edit mode and run when editing ends. Deleting or renaming a table
 * first takes a server edit lock, then commits a transaction asynchronously and clears the node's
 * edit state on cancel, failure or success. _nonSwitchingBlock stops pane switching while the tree
 * is rebuilt or a node is activated from code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DataStructure;
using DataStructure.EditLock;
using DataStructure.Util;
using Main.Data;
using Main.LayoutKeeping;
using Main.MainPanes.RecordList;
using Main.TableManagement;
using UiSupporting;
using UiSupporting.DataTree;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UtilitiesLib.Basic;
using UtilitiesLib.Log;
using UtilitiesLib.Tasks;
using Infragistics.Controls.Menus;
using Infragistics.Controls.Menus.Primitives;
using Infragistics.Windows;
using Infragistics.Windows.DockManager;
using Infragistics.Windows.Ribbon;

namespace Main.Sidebars.TableList {
	/// <summary>
	/// TableListSidebar.xaml の相互作用ロジック
	/// </summary>
	public partial class TableListSidebar : UserControl {
		private static readonly Logger Log = Logger.Get("TableListSidebar");

		/// <summary>
		/// _viewNodeList is the tree's ItemsSource. _allViewNodeDic keeps one node per table id
		/// across rebuilds, so existing nodes are reused rather than recreated. An entry is removed
		/// only once its table reports IsDeleted.
		/// </summary>
		private readonly TableViewNodeList _viewNodeList = new TableViewNodeList();
		private readonly Dictionary<TableId, TableViewNode> _allViewNodeDic = new Dictionary<TableId, TableViewNode>();
		private readonly UiGlobal _uiGlobal;
		private readonly MainWindow _mainWindow;
		private readonly DataTreeHelper _dataTreeHelper;
		private readonly Window _parentWindow;
		/// <summary>
		/// _ageExecutor is advanced on every data-change notification and runs rename cleanup once
		/// a committed age is reached. _ageExecutorViewUpdated is advanced only after a tree
		/// rebuild, so its actions can rely on the rebuilt nodes.
		/// </summary>
		private readonly AgeExecutor _ageExecutor;
		private readonly AgeExecutor _ageExecutorViewUpdated;
		private readonly NonReentrantBlock _nonSwitchingBlock = new NonReentrantBlock();
		private TableManager TableManager => Main.TableManager;
		private TableLayoutManager TableLayoutManager => Main.TableLayoutManager;
		/// <summary>
		/// Found lazily by InitDataTreeeNodesPanel and cached after the first successful lookup.
		/// </summary>
		private NodesPanel _dataTreeeNodesPanel;
		/// <summary>
		/// Set when a rebuild is requested while the active node is editing, and cleared after
		/// DataTreeNodeExitedEditMode runs the rebuild.
		/// </summary>
		private bool _hasPendingUpdateViewNode = false;
		private Data.MainContainer Main => _uiGlobal.Container<Data.MainContainer>();
		private IDatabase Db => _uiGlobal.Db;
		private DataStructure.Permissions.DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;
		
		public TableListSidebar(UiGlobal uiGlobal, MainWindow mainWindow) {
			InitializeComponent();
			_uiGlobal = uiGlobal;
			_mainWindow = mainWindow;
			_parentWindow = mainWindow;
			_ageExecutor = new AgeExecutor(uiGlobal.Db);
			_ageExecutorViewUpdated = new AgeExecutor(uiGlobal.Db);

			ControlUtility.SetupEditDataTree(DataTree);
			_dataTreeHelper = new DataTreeHelper(DataTree);

			// Registers one layout per node type; only the table layout binds IsExpanded, so only
			// table nodes keep their expansion in the view node.
			SetLayout(DataTree.GlobalNodeLayouts);
			DataTree.ItemsSource = _viewNodeList;

			MenuButton.SetMenuCreator(CreateMenu);
			TableLayoutManager.ItemChanged += TableLayoutManagerItemChanged;
			SearchTextBox.TextChanged += SearchTextBoxTextChanged;

			// 「新規作成」ボタンの表示制御
			AddButton.Loaded += (a, b) => {
				ButtonsPanel.Visibility = Visibility.Collapsed;
			};
			AddButton.Click += (a, b) => {
				NewTable();
			};
			SettingButton.Click += (a, b) => {
				TableManager.OpenManager();
			};

			DataTree.PreviewKeyDown += DataTreePreviewKeyDown;
			DataTree.ActiveNodeChanged += DataTreeActiveNodeChanged;
			DataTree.PreviewMouseLeftButtonDown += DataTreePreviewMouseLeftButtonDown;
			DataTree.MouseRightButtonDown += DataTreeMouseRightButtonDown;
			DataTree.MouseRightButtonUp += DataTreeMouseRightButtonUp;
			DataTree.NodeEnteringEditMode += DataTreeNodeEnteringEditMode;
			DataTree.NodeExitedEditMode += DataTreeNodeExitedEditMode;
			DataTree.NodeExpansionChanged += DataTreeNodeExpansionChanged;
			Loaded += PaneLoaded;
			MouseEnter += SidebarMouseEnter;
			MouseLeave += SidebarMouseLeave;
			// UpdateUi receives the last age the sidebar has seen and decides from it whether a
			// rebuild is needed.
			_uiGlobal.RegisterDataChanged(this, UpdateUi);
		}

		/// <summary>
		/// Permissions are read on load, so they decide which buttons appear and whether the tree
		/// or the not-permitted grid is shown.
		/// </summary>
		private void PaneLoaded(object sender, RoutedEventArgs e) {
			AddButton.Visibility = GetVisibility(DbPermissions.CanAddTable());
			SettingButton.Visibility = GetVisibility(DbPermissions.CanManageTable());

			var isTableListVisible = DbPermissions.IsTableListVisible();
			PermittedGrid.Visibility = GetVisibility(isTableListVisible);
			NoPermittedGrid.Visibility = GetVisibility(!isTableListVisible);
		}

		private static Visibility GetVisibility(bool visible) {
			if (!visible) return Visibility.Collapsed;
			return Visibility.Visible;
		}

		#region レイアウト

		private static void SetLayout(GlobalNodeLayoutCollection layouts) {
			layouts.Add(new NodeLayout {
				Key = "TableViewNodeLayout",
				DisplayMemberPath = nameof(TableViewNode.Name),
				TargetTypeName = nameof(TableViewNode),
				IsExpandedMemberPath = nameof(TableViewNode.IsExpanded),
			});
			layouts.Add(new NodeLayout {
				Key = "TableLayoutViewNodeLayout",
				DisplayMemberPath = nameof(TableLayoutViewNode.Name),
				TargetTypeName = nameof(TableLayoutViewNode),
			});
		}

		#endregion

		#region サイドバーデータ作成

		public TableListSidebarContent GetLayoutContent() {
			return new TableListSidebarContent() {
				TableNodes = _viewNodeList.GetContent(),
			};
		}

		public void SetLayoutContent(TableListSidebarContent content) {
			_viewNodeList.SetContent(content?.TableNodes);
		}

		#endregion

		#region イベント制御

		private void TableLayoutManagerItemChanged(object sender, EventArgs e) {
			using (Db.BeginAccessLock()) {
				UpdateViewNode();
			}
		}

		/// <summary>
		/// The filter is applied and the collection change raised first. The button panel is
		/// repositioned at Background priority so the filtered tree has been laid out before node
		/// positions are measured.
		/// </summary>
		private void SearchTextBoxTextChanged(object sender, TextChangedEventArgs e) {
			_viewNodeList.SetFilter(SearchTextBox.Text);
			_viewNodeList.InvokeCollectionChanged();

			Dispatcher.BeginInvoke(new Action(() => {
				if (ButtonsPanel.IsVisible) {
					UpdateButtonsPanel();
				}
			}), DispatcherPriority.Background);
		}

		#endregion

		#region データ更新

		/// <summary>
		/// _ageExecutor is advanced on every notification, even one with no schema change, so
		/// pending age-bound actions still run. The tree is rebuilt only when the seen age is older
		/// than the schema or table-info age; for example, lastAge 10 with schema age 12 rebuilds,
		/// but lastAge 12 does not.
		/// </summary>
		private void UpdateUi(long lastAge) {
			_ageExecutor.Updated(Db);

			using(Db.BeginAccessLock()) {
				if (lastAge < Db.GetAllSchemaAge() ||
					lastAge < Db.GetTableInfoAge()) {

					UpdateViewNode();

					// For a shared database the empty message is left untouched while Db.Age is
					// zero or less.
					if (!Db.IsShare() || Db.Age > 0) {
						UpdateEmptyMessage();
					}
				}
			}
		}

		private void UpdateEmptyMessage() {
			// The empty message appears only when the tree itself is permitted and the database
			// has no table ids.
			var isEmpty = PermittedGrid.Visibility == Visibility.Visible && Db.TableIds.Length == 0;
			EmptyMessageGrid.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Replacing items under a node in edit mode would disturb the edit, so the rebuild is
		/// recorded and run later when editing ends.
		/// </summary>
		private void UpdateViewNode() {
			var activeNode = DataTree.ActiveNode;
			if (activeNode != null && activeNode.IsEditing) {
				_hasPendingUpdateViewNode = true;
				return;
			}

			UpdateViewNodeReal();
		}

		private void UpdateViewNodeReal() {
			// The guard makes DataTreeActiveNodeChanged ignore activations caused by replacing
			// items. The helper's saved state spans both the rebuild and the collection-change
			// notification.
			using (_nonSwitchingBlock.Guard()) {
				using (_dataTreeHelper.SaveState()) {
					using (Db.BeginAccessLock()) {
						UpdateContents(_viewNodeList, Db, _allViewNodeDic,
							TableLayoutManager.GetContent(null));
					}

					_viewNodeList.InvokeCollectionChanged();
				}
			}

			// Advanced only after the rebuild, so actions queued by AddPaneAndFocusNode find the
			// new table's node in the tree.
			_ageExecutorViewUpdated.Updated(Db);
			UpdateButtonsPanelPosition();
		}

		/// <summary>
		/// Works in three passes: create nodes for newly visible tables; drop nodes whose table is
		/// deleted and refresh the children of the rest from the layout content; then list nodes in
		/// the database's sort order. Cached nodes for tables missing from the sorted list stay in
		/// the dictionary but are not shown.
		/// </summary>
		private void UpdateContents(TableViewNodeList viewNodeList, IDatabase db,
			Dictionary<TableId, TableViewNode> allViewNodeDic, TableLayoutContent tableLayoutContent) {

			var tables = db.GetTablesBySort(Main.DbPermissions);

			foreach (var table in tables) {
				if (!allViewNodeDic.ContainsKey(table.Id)) {
					allViewNodeDic[table.Id] = new TableViewNode(table);
				}
			}

			// Enumerates a snapshot, because removing entries while enumerating the dictionary
			// itself would throw.
			foreach(var item in allViewNodeDic.ToArray()) {
				var viewNode = item.Value;
				var table = viewNode.GetTable();

				if (table.IsDeleted) {
					allViewNodeDic.Remove(item.Key);
					continue;
				}

				var tableContent = tableLayoutContent.FindTableContent(table.Id);
				viewNode.UpdateChildren(tableContent);
			}

			// Nodes marked IsDeleting are hidden at once while their delete commit is still
			// pending.
			viewNodeList.UpdateNodes(tables.Select(table => allViewNodeDic[table.Id])
				.Where(viewNode => !viewNode.IsDeleting));
		}
		#endregion

		#region 削除

		private void DataTreePreviewKeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.Delete) {
				var node = DataTree.ActiveNode;
				if (node != null && !node.IsEditing) {
					var viewNode = node.Data as TableViewNode;
					// The key is marked handled only when deletion is refused, fails or is
					// cancelled; a started deletion lets the key event continue.
					if (viewNode != null && !DeleteTable(viewNode)) {
						e.Handled = true;
					}
				}
			}
		}

		/// <summary>
		/// Returns true only when the lock was taken and the delete commit was started. IsDeleting
		/// is set before locking so any rebuild in the meantime hides the node; every failure path
		/// clears it again through ClearEditing.
		/// </summary>
		private bool DeleteTable(TableViewNode viewNode) {
			if (!DbPermissions.CanUpdateTableDefinition(viewNode.GetTable().Id)) {
				_uiGlobal.ShowNotPermittedMessage("テーブル削除");
				return false;
			}

			if (viewNode.IsEditing) {
				ShowErrorMessage(EditingResult.Editing());
				return false;
			}

			viewNode.IsDeleting = true;

			var result = DeleteTableInternal(viewNode);
			if (result.IsError || result.IsCancel) {
				if (result.IsError) {
					ShowErrorMessage(result);
				}
				viewNode.ClearEditing();

				return false;
			}

			return true;
		}

		private EditingResult DeleteTableInternal(TableViewNode viewNode) {
			var editInfo = viewNode.EditInfo;
			// The confirmation dialog is shown while the lock request is still in flight. A null
			// task means the lock could not even be requested on the client side.
			editInfo.Locking();

			var tableId = viewNode.GetTable().Id;
			var task = Db.EditLockAsync(tableId);
			if (task == null) {
				return EditingResult.ClientContentionOrRestriction(Db);
			}

			var message = $"「{viewNode.Name}」テーブルを削除しますか？";
			if (_uiGlobal.ShowMessage(message, "テーブル削除", MessageBoxButton.YesNo)
				!= MessageBoxResult.Yes) {

				// On "No" the pending lock is still awaited in the background and released if it
				// was granted, so no lock is left behind.
				CancelLockAsync(task, viewNode);

				return EditingResult.Cancel();
			}

			// Blocks the UI thread until the server answers the lock request. The lock number is
			// stored before the commit starts because the transaction is created from it.
			task.Wait();
			LockResult result = task.Result;

			if (!result.IsSuccess) {
				return EditingResult.ServerLockError(result);
			}

			editInfo.Locked(result.LockNo);

			DeleteTableAsync(viewNode);

			return EditingResult.Success();
		}

		/// <summary>
		/// Fire-and-forget commit. A positive new age counts as success and clears the edit info.
		/// Otherwise editing is cleared, the tree is rebuilt and the commit error is shown.
		/// Exceptions are only logged.
		/// </summary>
		private async void DeleteTableAsync(TableViewNode viewNode) {
			try {
				var editInfo = viewNode.EditInfo;
				editInfo.Commiting();
				var transaction = Db.CreateTransaction(editInfo.LockNo);
				transaction.DeletingTable(viewNode.GetTable().Id);
				var newAge = await Db.CommitAsync(transaction).WaitAsync();

				if (newAge > 0) {
					editInfo.Clear();
				} else {
					viewNode.ClearEditing();
					UpdateViewNode();

					ShowErrorMessage(EditingResult.CommitError(transaction));
				}
			} catch (Exception e) {
				StaticLog.UnexpectedException(e, nameof(DeleteTableAsync));
			}
		}

		private async void DeleteLayout(TableLayoutViewNode viewNode) {
			try {
				await DeleteLayoutInternal(viewNode);
			} catch (Exception e) {
				StaticLog.UnexpectedException(e, nameof(DeleteLayout));
			}
		}

		/// <summary>
		/// Asks for confirmation, then looks the layout up again by id and returns quietly if it is
		/// gone. A non-empty message returned by the layout manager is shown to the user.
		/// </summary>
		private async Task DeleteLayoutInternal(TableLayoutViewNode viewNode) {
			var message = "「" + viewNode.Name + "」の保存を削除しますか？";
			if (_uiGlobal.ShowMessage(message, "お気に入り条件削除", MessageBoxButton.YesNo)
				!= MessageBoxResult.Yes) return;

			var tableId = viewNode.GetTable().Id;
			var layoutContent = TableLayoutManager.GetContent(null).FindNamedLayoutContent(tableId,
				viewNode.TableLayoutId);
			if (layoutContent == null) return;

			var message2 = await TableLayoutManager.DeleteLayoutContent(tableId, layoutContent);
			if (!string.IsNullOrEmpty(message2)) {
				_uiGlobal.ShowMessage(message2, "お気に入り条件削除", MessageBoxButton.OK);
			}
		}

		/// <summary>
		/// Awaits the lock request and unlocks only if the lock was granted; the node's edit state
		/// is cleared either way.
		/// </summary>
		internal async void CancelLockAsync(Task<LockResult> task, TableViewNode viewNode) {
			try {
				await task;
				LockResult result = task.Result;
				if (result.IsSuccess) {
					await Db.EditUnlockAsync(result.LockNo);
				}
				viewNode.ClearEditing();
			} catch (Exception e) {
				StaticLog.UnexpectedException(e, nameof(CancelLockAsync));
			}
		}

		private void ShowErrorMessage(EditingResult result) {
			_uiGlobal.ShowError(result);
		}
		#endregion

		#region TreeView焦点更新
		/// <summary>
		/// Activations made while _nonSwitchingBlock is running (rebuilds, right-clicks, activation
		/// from code) are ignored, so only user navigation switches panes.
		/// </summary>
		private void DataTreeActiveNodeChanged(object sender, ActiveNodeChangedEventArgs e) {
			if (_nonSwitchingBlock.IsRunning) {
				return;
			}
			var node = e.NewActiveTreeNode;
			if(node == null) return;

			var viewNode = node.Data as ITableListViewNode;
			if (viewNode == null) return;

			node.IsSelected = true;
			SwitchToRecordListPane(viewNode);
		}

		/// <summary>
		/// Clicking the node that is already active raises no ActiveNodeChanged, so this handler
		/// reopens its pane when the click falls inside the node's ActiveBorder. The bounds are
		/// checked in the border's own coordinates: 0 ≤ X &lt; width and 0 ≤ Y &lt; height.
		/// </summary>
		private void DataTreePreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			var treeControl = ControlUtility.GetTreeControl(e.OriginalSource);
			var node = treeControl?.Node;
			if(node == null) return;

			if (DataTree.ActiveNode != node) return;

			var activeBorder = Infragistics.Windows.Utilities.GetDescendantFromName(treeControl, "ActiveBorder");
			if(activeBorder == null) return;

			var position = e.GetPosition(activeBorder);
			if(position.X < 0 || position.Y < 0 ||
				position.X >= activeBorder.ActualWidth ||
				position.Y >= activeBorder.ActualHeight) return;

			var viewNode = node.Data as ITableListViewNode;
			if (viewNode == null) return;

			SwitchToRecordListPane(viewNode);
		}

		private void SwitchToRecordListPane(ITableListViewNode viewNode) {
			var table = viewNode.GetTable();

			var recordListPane = _mainWindow.GetActiveRecordListPane();
			// A layout node for the table already shown in the active pane only swaps that pane's
			// content; every other case switches to a record list pane for the table.
			if(recordListPane?.Table == table && viewNode is TableLayoutViewNode) {
				// レイアウトが切替っていた場合は、既存のペインのレイアウトのみ取り替える
				var content = TableLayoutManager.GetLayoutContent(table.Id, viewNode.TableLayoutId, false);
				recordListPane.SetContent(content, true);
			} else {
				var content = TableLayoutManager.GetLayoutContent(table.Id, viewNode.TableLayoutId, true);
				_mainWindow.SwitchToRecordListPane(table, null, content);
			}
		}

		private void AddRecordListPane(ITableListViewNode viewNode) {
			var table = viewNode.GetTable();

			// 常に新しいタブで開く
			var content = TableLayoutManager.GetLayoutContent(table.Id, viewNode.TableLayoutId, true);
			_mainWindow.AddRecordListPane(table, false, null, content);
		}

		/// <summary>
		/// Right-click activates the node under the guard, so the context menu opens without
		/// switching panes.
		/// </summary>
		private void DataTreeMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
			var node = ControlUtility.GetTreeNode(e.OriginalSource);
			if(node == null) return;

			ActivateNode(node);
		}

		private void ActivateNode(XamDataTreeNode node) {
			using (_nonSwitchingBlock.Guard()) {
				node.IsActive = true;
				node.IsSelected = true;
			}
		}

		/// <summary>
		/// Returns false when the table has no cached node or the tree yields no tree node for it.
		/// </summary>
		public bool ActivateNode(TableId tableId) {
			if (_allViewNodeDic.TryGetValue(tableId, out var viewNode)) {
				var nodes = DataTree.GetNodesFromItems(new object[] { viewNode }, true);
				if (nodes != null && nodes.Length > 0 && nodes[0] != null) {
					ActivateNode(nodes[0]);
					return true;
				}
			}

			return false;
		}

		private TableViewNode GetActiveViewNode() {
			return DataTree.ActiveNode?.Data as TableViewNode;
		}
		#endregion

		#region コンテキストメニュー



		private void NewTable() {
			// The callback receives the new table's age and the table itself, so focusing can wait
			// until the tree has caught up with that age.
			TableManager.NewTable(_parentWindow, (newAge, table) => AddPaneAndFocusNode(newAge, table));
		}

		private void OpenFieldDefinition(ITable table) {
			if (table == null) return;
			TableManager.OpenFieldDefinition(table.Id);
		}

		/// <summary>
		/// Built each time the menu opens, from the node that is active at that moment. Delete,
		/// rename and table definition are enabled only when the active node is a table node.
		/// </summary>
		private void CreateMenu(ContextMenu menu) {
			var viewNode = GetActiveViewNode();
			var table = viewNode?.GetTable();

			MenuData.AddItems(menu,
				MenuData.MenuLeaf("新規作成...", NewTable),
				MenuData.MenuLeaf("削除", () => DeleteTable(viewNode),
					() => viewNode != null),
				MenuData.MenuLeaf("名前の変更", () => EnterEditMode(viewNode), () => viewNode != null),
				MenuData.MenuLeaf("テーブル定義...", () => OpenFieldDefinition(table),
					() => table != null),
				new Separator(),
				MenuData.MenuLeaf("テーブル管理...", TableManager.OpenManager)
			);
		}

		private void DataTreeMouseRightButtonUp(object sender, MouseButtonEventArgs e) {
			var node = ControlUtility.GetTreeNode(e.OriginalSource);
			var viewNode = node?.Data as ITableListViewNode;
			if(viewNode == null) return;

			// Table nodes and layout nodes get different menus; layout nodes have no
			// table-definition item, and their delete and rename go through the layout manager.
			if(viewNode is TableViewNode tableViewNode) {
				MenuData.CreateContextMenu(
					MenuData.MenuLeaf("開く", () => SwitchToRecordListPane(tableViewNode)),
					MenuData.MenuLeaf("新しいタブで開く", () => AddRecordListPane(tableViewNode)),
					new Separator(),
					MenuData.MenuLeaf("削除...", () => DeleteTable(tableViewNode)),
					MenuData.MenuLeaf("名前の変更...", () => EnterEditMode(viewNode)),
					MenuData.MenuLeaf("テーブル定義...", () => OpenFieldDefinition(viewNode.GetTable()))
				).IsOpen = true;
			} else if(viewNode is TableLayoutViewNode layoutViewNode) {
				MenuData.CreateContextMenu(
					MenuData.MenuLeaf("適用", () => SwitchToRecordListPane(layoutViewNode)),
					MenuData.MenuLeaf("新しいタブで開く", () => AddRecordListPane(layoutViewNode)),
					new Separator(),
					MenuData.MenuLeaf("削除...", () => DeleteLayout(layoutViewNode)),
					MenuData.MenuLeaf("名前の変更...", () => EnterEditMode(viewNode))
				).IsOpen = true;
			}
		}

		private void EnterEditMode(ITableListViewNode viewNode) {
			var node = DataTree.GetNodesFromItems(new object[] { viewNode }, true)
				.FirstOrDefault();
			if (node == null) return;

			DataTree.EnterEditMode(node);
		}

		/// <summary>
		/// Returns null when the source is not inside a tree node or the node's data is not a table
		/// node.
		/// </summary>
		private static TableViewNode GetViewNode(object originalSource) {
			var node = ControlUtility.GetTreeNode(originalSource);
			if (node == null) return null;
			return node.Data as TableViewNode;
		}

		#endregion

		#region 名前の編集

		/// <summary>
		/// Only table nodes are gated here; layout nodes enter edit mode without permission checks
		/// or locking. Any refusal or lock failure cancels entering edit mode.
		/// </summary>
		private void DataTreeNodeEnteringEditMode(object sender, BeginEditingNodeEventArgs e) {
			var viewNode = e.Node.Data as TableViewNode;
			if (viewNode == null) return;

			if (!DbPermissions.CanUpdateTableDefinition(viewNode.GetTable().Id)) {
				_uiGlobal.ShowNotPermittedMessage("テーブル名変更");
				e.Cancel = true;
				return;
			}

			if (viewNode.IsEditing) {
				ShowErrorMessage(EditingResult.Editing());
				e.Cancel = true;
				return;
			}

			viewNode.IsNameEditing = true;

			var result = BeginEdit(viewNode);
			if (result.IsError || result.IsCancel) {
				if (result.IsError) {
					ShowErrorMessage(result);
				}
				viewNode.ClearEditing();
				e.Cancel = true;
				return;
			}
		}

		/// <summary>
		/// Editing starts before the lock result arrives. BeginEditRest stores the lock number or
		/// rolls the edit back once the server answers.
		/// </summary>
		private EditingResult BeginEdit(TableViewNode viewNode) {
			viewNode.EditInfo.Locking();

			var tableId = viewNode.GetTable().Id;
			var task = Db.EditLockAsync(tableId);
			if (task == null) {
				return EditingResult.ClientContentionOrRestriction(Db);
			}

			BeginEditRest(viewNode, task);

			return EditingResult.Success();
		}

		private async void BeginEditRest(TableViewNode viewNode, Task<LockResult> task) {
			try {
				var result = await task;
				if (result.IsSuccess) {
					viewNode.EditInfo.Locked(result.LockNo);
				} else {
					// If the failed node is still the one being edited, the tree is forced out of
					// edit mode before its state is cleared and the tree is rebuilt.
					if (viewNode == DataTree.ActiveDataItem) {
						var activeNode = DataTree.ActiveNode;
						if (activeNode != null && activeNode.IsEditing) {
							DataTree.ExitEditMode(true);
						}
					}
					viewNode.ClearEditing();
					UpdateViewNode();

					ShowErrorMessage(EditingResult.ServerLockError(result));
				}
			} catch (Exception e) {
				StaticLog.UnexpectedException(e, nameof(BeginEditRest));
			}
		}

		private void DataTreeNodeExitedEditMode(object sender, NodeEventArgs e) {
			var viewNode = e.Node.Data as TableViewNode;
			var layoutViewNode = e.Node.Data as TableLayoutViewNode;

			// A table is renamed only when its edit began through the name-editing path. Any
			// pending rebuild runs after the rename commit has been started, and the flag is
			// cleared after that.
			if (viewNode != null && viewNode.IsNameEditing) {
				CommitTableRenameAsync(viewNode);
			} else if(layoutViewNode != null) {
				CommitLayoutRenameAsync(layoutViewNode);
			}

			if(_hasPendingUpdateViewNode) {
				UpdateViewNodeReal();
				_hasPendingUpdateViewNode = false;
			}
		}

		private async void CommitLayoutRenameAsync(TableLayoutViewNode viewNode) {
			try {
				var tableId = viewNode.GetTable().Id;
				var layoutContent = TableLayoutManager.GetContent(null)
					.FindNamedLayoutContent(tableId, viewNode.TableLayoutId);
				if (layoutContent == null) {
					_uiGlobal.ShowMessage("変更対象が見つかりません", "名前の変更", MessageBoxButton.OK);
					return;
				}

				// The clone takes the new name, while the original stays unchanged and is passed
				// beside it to the layout manager. A non-empty result message means the update
				// failed, so the tree is rebuilt to show the stored name again.
				var newLayoutContent = JsonUtility.SerializingClone(layoutContent);
				newLayoutContent.Name = viewNode.Name;

				var message = await TableLayoutManager.UpdateLayoutContent(
					tableId, newLayoutContent, layoutContent);
				if(!string.IsNullOrEmpty(message)) {
					UpdateViewNode();
					_uiGlobal.ShowMessage(message, "名前の変更", MessageBoxButton.OK);
				}
			} catch (Exception e) {
				StaticLog.UnexpectedException(e, nameof(CommitLayoutRenameAsync));
			}
		}

		private async void CommitTableRenameAsync(TableViewNode viewNode) {
			try {
				var editInfo = viewNode.EditInfo;
				// Waits for the lock requested in BeginEdit and does nothing if it was not
				// granted. An unchanged name just releases the lock.
				var locked = await editInfo.HasEditLockAsync();
				if (!locked) return;

				if (viewNode.GetTable().Name == viewNode.Name) {
					await Db.EditUnlockAsync(editInfo.LockNo);
					viewNode.ClearEditing();
					return;
				}

				var transaction = Db.CreateTransaction(editInfo.LockNo);
				var info = viewNode.GetTable().GetInfo();
				info.Name = viewNode.Name;
				transaction.ChangingTableInfo(info);
				editInfo.Commiting();
				var newAge = await Db.CommitAsync(transaction).WaitAsync();
				if (newAge > 0) {
					// On success ClearEditing is put off until UpdateUi has seen the committed
					// age, so the node keeps its edit state until the new name arrives.
					_ageExecutor.Add(newAge, viewNode.ClearEditing);
					return;
				}
				viewNode.ClearEditing();
				UpdateViewNode();


				ShowErrorMessage(EditingResult.CommitError(transaction));
			} catch (Exception e) {
				StaticLog.UnexpectedException(e, nameof(CommitTableRenameAsync));
			}
		}
		#endregion

		#region TableManager から呼ばれるメソッド

		/// <summary>
		/// Does nothing if the sidebar is not loaded or no pane was created. Node activation waits
		/// until a rebuild has reached newAge.
		/// </summary>
		internal void AddPaneAndFocusNode(long newAge, ITable table) {
			if (!IsLoaded) {
				return;
			}

			var pane = _mainWindow.AddRecordListPane(table);
			if (pane == null) {
				return;
			}
			_ageExecutorViewUpdated.Add(newAge, () => {
				ActivateTreeNode(table, pane);
			});
		}

		private void ActivateTreeNode(ITable table, ContentPane pane) {
			// The node is activated only if the new pane is still the active document titled with
			// the table's name and the table still exists. If the table has no tree node, for
			// example because it is filtered out, the current active node is cleared instead.
			if (pane.IsActiveDocument
				&& pane.Header == table.Name
				&& !table.IsDeleted) {

				if (!_allViewNodeDic.TryGetValue(table.Id, out var tableViewNode)) {
					return;
				}
				var node = _dataTreeHelper.FindTreeNode(tableViewNode);
				if (node == null) {
					var activeNode = DataTree.ActiveNode;
					if (activeNode != null) {
						activeNode.IsActive = false;
						activeNode.IsSelected = false;
					}
					return;
				}
				ActivateNode(node);
			}
		}
		#endregion

		#region フローティング ボタン パネル

		private void DataTreeNodeExpansionChanged(object sender, NodeExpansionChangedEventArgs e) {
			UpdateButtonsPanelPosition();
		}

		/// <summary>
		/// Deferred to Input priority so the measurement runs after layout has caught up with the
		/// change.
		/// </summary>
		private void UpdateButtonsPanelPosition() {
			if (ButtonsPanel.IsLoaded && ButtonsPanel.Visibility == Visibility.Visible) {
				Dispatcher.BeginInvoke(new Action(UpdateButtonsPanel), DispatcherPriority.Input);
			}
		}

		private void SidebarMouseEnter(object sender, MouseEventArgs e) {
			UpdateButtonsPanel();
		}

		private void UpdateButtonsPanel() {
			var nodeY = GetButtonsPanelY();
			if(nodeY < 0) {
				ButtonsPanel.Visibility = Visibility.Collapsed;
				return;
			}
			// Places the panel just below the lowest visible node: for example, a node bottom at Y
			// 120 gives a top margin of 121, with a fixed left margin of 24.
			ButtonsPanel.Margin = new Thickness(24, nodeY + 1, 0, 0);
			ButtonsPanel.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Returns 0 (top of the tree) when the nodes panel is not found, and -1 when the panel
		/// will not fit. For example, a height of 300 with nodeY 280 and a 24-high button panel
		/// gives 300 − 280 − 24 = −4, so the panel is hidden.
		/// </summary>
		private double GetButtonsPanelY() {
			InitDataTreeeNodesPanel();
			if(_dataTreeeNodesPanel == null) {
				return 0;
			}

			var nodeY = GetNodesMaxY(_dataTreeeNodesPanel);
			if (_dataTreeeNodesPanel.ActualHeight - nodeY - ButtonsPanel.ActualHeight <= 0) {
				return -1;
			}
			return nodeY;
		}

		private void InitDataTreeeNodesPanel() {
			if (_dataTreeeNodesPanel != null) return;
			_dataTreeeNodesPanel = ControlUtility.GetDescendantFromType<NodesPanel>(DataTree, false);
		}

		private void SidebarMouseLeave(object sender, MouseEventArgs e) {
			ButtonsPanel.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Gives the largest bottom edge among visible nodes in the nodes panel's coordinates, or 0
		/// when there are none.
		/// </summary>
		private static double GetNodesMaxY(NodesPanel nodes) {
			if (nodes == null) {
				return 0.0;
			}

			var visibleNodes = nodes.VisibleNodes;
			if (visibleNodes.Count == 0) {
				return 0.0;
			}

			return visibleNodes.Max(n => GetY(n, nodes));
		}

		/// <summary>
		/// Translates the bottom-left corner of the node's control into panel coordinates; a node
		/// without a realized control counts as 0.
		/// </summary>
		private static double GetY(XamDataTreeNode node, NodesPanel nodes) {
			var control = node?.Control;
			if (control == null) {
				return 0;
			}

			var position = new Point(0, control.ActualHeight);
			var p = control.TranslatePoint(position, nodes);
			return p.Y;
		}

		#endregion

		/// <summary>
		/// Walks the listed nodes and expands only table nodes that have saved layouts.
		/// </summary>
		public void ExpandAllNodes() {
			foreach(TableViewNode tableNode in _viewNodeList) {
				if (tableNode.TableLayouts.Any()) {
					tableNode.IsExpanded = true;
				}
			}
		}
	}
}
