/*
 * Shows the card window's current layout name on a button and, when clicked, offers a menu to
 * switch layouts or to add or edit one. Setup must be called before any click, because every later
 * step reads the UI globals, the owning card window and the layout manager it stores. Adding or
 * editing closes the card, opens a modal layout-editing card, asks for a name when adding, and
 * applies the result to a manager built on a clone of the current content. That result is checked
 * for concurrent changes and verified before it is committed, and then the card is reopened on the
 * resulting layout.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using UiSupporting;
using DataStructure;
using DataStructure.Permissions;
using UiSupporting.UserControls;
using UiSupporting.Managers;
using Main.Data;
using System.Threading.Tasks;
using UtilitiesLib.Basic;

namespace Main.Card.LayoutManagement {
	public partial class LayoutNamePane : UserControl {
		private UiGlobal _uiGlobal;
		private static readonly Brush EmptyTextBrush = Brushes.Gray;
		private static readonly Brush NormalTextBrush = Brushes.Black;
		private const string EmptyLayoutName = "(指定なし)";
		private const string NewLayoutName = "(新規)";
		private CardWindow _cardWindow;
		private CardPropertyLayoutManager _propertyLayoutManager;

		private IDatabase Db => _uiGlobal.Db;
		private MainContainer Main => _uiGlobal.Container<MainContainer>();
		private MainWindow MainWindow => _uiGlobal.GetWindow<MainWindow>(true);
		private TableId TableId => _cardWindow.TableId;
		private CardLayoutHeader _layoutHeader;
		/// <summary>
		/// Index of the layout currently shown; index 0 stands for "no layout" throughout this
		/// pane.
		/// </summary>
		private int CurrentLayoutIndex => CardPropertyLayoutManager.GetLayoutIndex(_layoutHeader);
		private DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;
		private bool IsLayoutEditing => _cardWindow.IsLayoutEditing;

		public LayoutNamePane() {
			InitializeComponent();
			ToolTip = "カードレイアウト";
			LayoutNameButton.Click += LayoutNameButtonClick;
		}

		internal void Setup(UiGlobal uiGlobal, CardWindow window, CardPropertyLayoutManager propertyLayoutManager) {
			_uiGlobal = uiGlobal;
			_cardWindow = window;
			_propertyLayoutManager = propertyLayoutManager;
		}

		internal void SetLayout(CardLayoutHeader layoutHeader) {
			_layoutHeader = layoutHeader;
			LayoutNameButton.Text = GetLayoutName(layoutHeader);
			LayoutNameButton.Foreground = GetForeground(layoutHeader);
		}

		private string GetLayoutName(CardLayoutHeader layoutHeader) {
			// A null header makes the lifted comparison false, so both a missing header and an
			// index of 0 or less get a placeholder name.
			if (layoutHeader?.LayoutIndex > 0) {
				return layoutHeader.Name;
			}
			else {
				return IsLayoutEditing ? NewLayoutName : EmptyLayoutName;
			}
		}

		/// <summary>
		/// The header argument is not consulted; every layout gets the normal brush.
		/// </summary>
		private static Brush GetForeground(CardLayoutHeader layoutHeader) {
			return NormalTextBrush;
		}

		/// <summary>
		/// Builds a fresh context menu on each click: permitted layouts first, then the "no layout"
		/// entry, then a separator and a single add or edit command.
		/// </summary>
		private void LayoutNameButtonClick(object sender, EventArgs e) {
			if (IsLayoutEditing) {
				_uiGlobal.ShowMessage("レイアウト編集中です。");
				return;
			}
			var menu = new ContextMenu();
			var currentLayoutIndex = CurrentLayoutIndex;
			var headerArray = _propertyLayoutManager.GetCardPropertyLayoutDataArray(TableId);
			foreach (var header in headerArray) {
				var layoutIndex = header.LayoutIndex;
				if (!CanDisplayLayout(TableId, layoutIndex)) {
					continue;
				}
				var layoutName = header.Name;
				// Computed per iteration so each menu item's check lambda captures its own value.
				var isChecked = layoutIndex == currentLayoutIndex;
				var item = UiSupporting.Menu.MenuMaker.Leaf(layoutName,
					() => SwitchLayout(layoutIndex), null, () => isChecked);
				menu.Items.Add(item);
			}
			{
				var isChecked = currentLayoutIndex == 0;
				var item = UiSupporting.Menu.MenuMaker.Leaf(EmptyLayoutName,
					() => SwitchLayout(0), null, () => isChecked);
				menu.Items.Add(item);
			}
			menu.Items.Add(new Separator());
			// With no layout shown only adding is offered; otherwise the command edits the shown
			// layout.
			if (currentLayoutIndex == 0) {
				var item = UiSupporting.Menu.MenuMaker.Leaf("レイアウト追加...", () => AddLayout());
				menu.Items.Add(item);
			} else {
				var item = UiSupporting.Menu.MenuMaker.Leaf("レイアウト編集...", () => EditLayout(currentLayoutIndex));
				menu.Items.Add(item);
			}
			menu.IsOpen = true;
		}

		private bool CanDisplayLayout(TableId tableId, int layoutIndex) {
			return DbPermissions.CanUseCardLayoutFunction(CardLayoutFunctionType.Display, tableId, layoutIndex);
		}

		private void SwitchLayout(int layoutIndex) {
			// Picking the layout already shown does nothing.
			if (layoutIndex != CurrentLayoutIndex) {
				_cardWindow.SwitchLayout(layoutIndex);
			}
		}

		private async Task AddLayout() {
			// Adding is gated by a database-level permission, while editing is checked per table
			// and layout index.
			if (!DbPermissions.CanUseDbFunction(DbFunctionType.CamineRaEdit)) {
				_uiGlobal.ShowNotPermittedMessage("レイアウト追加");
				return;
			}
			await ManageLayout(null, "レイアウト追加");
		}

		private async Task EditLayout(int layoutIndex) {
			if (!DbPermissions.CanUseCardLayoutFunction(CardLayoutFunctionType.Edit, TableId, layoutIndex)) {
				_uiGlobal.ShowNotPermittedMessage("レイアウト編集");
				return;
			}
			await ManageLayout(layoutIndex, "レイアウト編集");
		}

		/// <summary>
		/// A null index means add. EditItemLayout closes the card window, so the card is always
		/// reopened afterwards, even on cancel or conflict. A null result (e.g. a cancelled add)
		/// reopens it with layout 0.
		/// </summary>
		private async Task ManageLayout(int? layoutIndex, string caption) {
			if (!EditCheck(caption)) {
				return;
			}
			try {
				layoutIndex = await ManageLayoutInternal(layoutIndex, caption) ?? 0;
				_uiGlobal.CardManager.Open(_cardWindow.Table, _cardWindow.RecordId, layoutIndexRequest: layoutIndex);
			}
			catch (Exception ex) {
				// Failures are only logged, so the card is not reopened when an exception occurs.
				App.WriteErrorLog(caption, ex);
			}
		}

		/// <summary>
		/// Returns the layout index to reopen with: the new index after a successful add, otherwise
		/// the index passed in.
		/// </summary>
		private async Task<int?> ManageLayoutInternal(int? layoutIndex, string caption) {
			var isAdd = layoutIndex == null;
			var tableId = TableId;
			// Snapshot taken before editing, used later to detect whether the stored layout
			// changed during the edit.
			var baseParam = _propertyLayoutManager.GetCardPropertyLayoutParam(tableId, layoutIndex, true);
			var layoutInfo = EditItemLayout(baseParam);
			// A null shared content from the editor is treated as a cancel.
			if (layoutInfo == null) {
				return layoutIndex;
			}
			CardPropertyLayoutSetContent baseContent;
			CardPropertyLayoutManager localManager;
			CardPropertyLayoutParam localParam;
			CardPropertyLayoutSetContent localContent;
			if (isAdd) {
				var layoutName = CardLayoutManagementWindow.GetDefaultLayoutName(_propertyLayoutManager.GetCardPropertyLayoutDataArray(tableId));
				var nameWindow = ShowLayoutNameWindow(layoutName);
				if (nameWindow == null) {
					return layoutIndex;
				}
				layoutInfo.CardPropertyLayout.Name = nameWindow.LayoutName;
				layoutInfo.CardPropertyLayout.Memo = nameWindow.Memo;
			}
			baseContent = _propertyLayoutManager.GetContent();
			// Changes are applied to this separate manager and reach _propertyLayoutManager only
			// through CommitCardLayoutSet.
			localManager = new CardPropertyLayoutManager(Main, baseContent.SerializingClone(), null);
			localParam = localManager.GetCardPropertyLayoutParam(tableId, layoutIndex, true);
			// If the parameters rebuilt from current content differ from the snapshot, the layout
			// changed while the editor was open, so the edit is dropped.
			if (!CardPropertyLayoutParam.Compare(baseParam, localParam)) {
				_uiGlobal.ShowMessage("別のユーザーによって更新されています。再度実行して下さい。", caption);
				return layoutIndex;
			}
			if (isAdd) {
				localManager.AddCardPropertyLayout(tableId, layoutInfo);
				// The index is read after AddCardPropertyLayout, which is where the new layout
				// receives it.
				layoutIndex = layoutInfo.LayoutIndex;
			} else {
				localManager.UpdateCardPropertyLayout(tableId, layoutInfo);
			}
			// Repeats verification until it passes. On each failure the user may rename the layout
			// and retry; cancelling the rename abandons the commit.
			while (true) {
				localContent = localManager.GetContent();
				try {
					CardLayoutManagementWindow.VerifyContent(localContent, Db);
				} catch (CardPropertyLayoutContentException ex) {
					_uiGlobal.ShowMessage(ex.Message, caption);
					if (SetLayoutName(localManager, tableId, layoutIndex.Value)) {
						continue;
					}
					return layoutIndex;
				}
				break;
			}
			// Both the edited content and the content it was based on are handed over; a non-null
			// string is shown to the user.
			var msg = await _propertyLayoutManager.CommitCardLayoutSet(localContent, baseContent);
			if (msg != null) {
				_uiGlobal.ShowMessage(msg, caption);
			}
			return layoutIndex;
		}

		private LayoutNameWindow ShowLayoutNameWindow(string name = null, string memo = null) {
			var window = new LayoutNameWindow(_uiGlobal) {
				Owner = MainWindow,
				WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
				LayoutName = name ?? "",
				Memo = memo ?? "",
			};
			var r = window.ShowDialog();
			// A null or false dialog result (closed without OK) counts as cancel.
			if (!r.GetValueOrDefault()) {
				return null;
			}
			return window;
		}

		/// <summary>
		/// Returns true only when the user confirmed new name and memo values, which tells the
		/// verification loop to run again.
		/// </summary>
		private bool SetLayoutName(CardPropertyLayoutManager localManager, TableId tableId, int layoutIndex) {
			var layoutData = localManager.GetCardPropertyLayoutData(tableId, layoutIndex);
			var nameWindow = ShowLayoutNameWindow(layoutData.Name, layoutData.Memo);
			if (nameWindow == null) {
				return false;
			}
			localManager.UpdateCardPropertyLayoutData(tableId, layoutIndex, data => {
				data.Name = nameWindow.LayoutName;
				data.Memo = nameWindow.Memo;
			});
			return true;
		}

		private CardPropertyLayoutSharedContent EditItemLayout(CardPropertyLayoutParam param) {
			var table = _cardWindow.Table;
			var recordId = _cardWindow.RecordId;
			var bundle = new CardLayoutEditingBundle();
			// Opens a second card for the same record in layout-editing mode at the old window's
			// position; the bundle carries the edited layout back.
			var window = new CardWindow(_uiGlobal, table, recordId, param, setLocation: false, initialContentRecord: null, layoutEditingBundle: bundle) {
				WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
				Left = _cardWindow.Left,
				Top = _cardWindow.Top
			};
			// The original window is closed before the modal editor is shown.
			_cardWindow.Close();
			window.ShowDialog();
			return bundle.SharedContent;
		}

		private bool EditCheck(string caption) {
			// Uncommitted record edits block layout management, because the card window is closed
			// and reopened during it.
			if (_cardWindow.HasDataToCommit()) {
				_uiGlobal.ShowMessage("編集中です。まず、編集を確定して下さい。", caption);
				return false;
			}
			return true;
		}
	}
}
