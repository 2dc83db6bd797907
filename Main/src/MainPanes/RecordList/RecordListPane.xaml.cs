/*
 * Shows one table's records in a data grid and connects the toolbar, filter pane, aggregate pane,
 * page control and an optional bound card to a DataGridController that does the grid work. The
 * constructor only builds visuals, and Initialize must run before any other member because nearly
 * all of them go through the controller or the shared UiGlobal. Filter changes flow from the
 * filter pane into the controller, while controller events drive the card position bar, closing
 * the pane, schema reloads and the status bar. Layout is saved through GetPaneContent or
 * GetLayoutContent and restored through SetContent, and Dispose nulls the controller, which
 * IsDisposed tests.
 */
using Main.Card;
using Main.Card.RecordListBinding;
using Main.Data;
using Main.DbHistory;
using Main.LayoutKeeping;
using Main.LayoutKeeping.FieldDisplay;
using Main.LayoutKeeping.FieldWidth;
using static Main.LayoutKeeping.TableLayoutContent;
using Main.Output;
using Main.Parts.Aggregate;
using Main.Parts.Filter;
using Main.PcSetting;
using DataStructure;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.Managers;
using UiSupporting.Menu;
using UiSupporting.UserControls;

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using Infragistics.Windows.DataPresenter;

using ControlUtility=UiSupporting.UiUtilities.ControlUtility;

namespace Main.MainPanes.RecordList {
	/// <summary>
	/// レコード一覧ペイン
	/// </summary>
	public partial class RecordListPane : IMainPane, IDisposable, IDataCommittable, IDataEditable {

		#region フィールド

		/// <summary>
		/// Static, so it is shared by every pane: the field-hidden message is shown at most once
		/// for the life of the process, not once per pane.
		/// </summary>
		private static bool _hasShownFieldHiddenMessage;

		/// <summary>
		/// Created in the constructor and toggled by SetBinder to mark whether a card binder is
		/// attached.
		/// </summary>
		private readonly BindingBackground _bindingBackground;
		private UiGlobal _uiGlobal;
		private MainWindow _mainWindow;
		private DataStructure.ITable _table;
		private DataGridController _controller;
		private DataStructure.Aggregate.AggregateManager _aggregateManager;
		/// <summary>
		/// True while code, not the user, changes FilterButton.IsChecked, so the Checked and
		/// Unchecked handlers neither open the filter pane nor clear what is being edited.
		/// </summary>
		private bool _filterButtonDisregard;
		private DataGridUsageInfoManager _usageInfoManager;
		private RecordExpansionController _recordExpansionController;

		/// <summary>
		/// Returned by Zoom once the pane is disposed, because Helper and its zoom box go away with
		/// the controller; it stays 100 until Dispose captures the real value.
		/// </summary>
		private int _lastZoom = 100;

		/// <summary>
		/// バインドしているカード
		/// </summary>
		internal CardRecordListBinder CardRecordListBinder { get; private set; }

		#endregion

		#region プロパティ

		/// <summary>
		/// Resolved on every access through _uiGlobal, so it and the properties built on it only
		/// work after Initialize.
		/// </summary>
		private MainContainer Main => _uiGlobal.Container<MainContainer>();
		private IDatabase Db => _uiGlobal.Db;
		private DataStructure.Permissions.DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

		/// <summary>
		/// カードマネージャー
		/// </summary>
		private CardManager CardManager => Main.CardManagerReal;
		/// <summary>
		/// Empty until Initialize assigns a table; used by ToString.
		/// </summary>
		private string TableName => _table is null ? "" : _table.Name;

		/// <summary>
		/// Null-propagating, so it yields null before Initialize and after Dispose instead of
		/// throwing.
		/// </summary>
		private DataGridHelper Helper => _controller?.Helper;
		/// <summary>
		/// Reads the controller directly, so it is only valid while the pane is not disposed.
		/// </summary>
		private bool IsEditingMode => _controller.IsEditingMode;
		#endregion

		#region データ

		public DataStructure.ITable Table => _table;

		public MainPaneType PaneType => MainPaneType.RecordList;

		/// <summary>
		/// True both before Initialize creates the controller and after Dispose clears it.
		/// </summary>
		public bool IsDisposed => _controller is null;

		#endregion

		#region 初期化

		/// <summary>
		/// インスタンスを初期化します。
		/// </summary>
		public RecordListPane() {
			InitializeComponent();
			_bindingBackground = new BindingBackground(BindingRectangle, HeaderGrid);

			ControlUtility.SetupButtons(ButtonPanel);
			// Set before Initialize subscribes the Checked and Unchecked handlers, so this does
			// not open or clear the filter pane.
			FilterButton.IsChecked = false;
		}

		/// <summary>
		/// The order matters: the aggregate manager and expansion controller are created first
		/// because the grid controller config takes both, and the controller must exist before
		/// PageControlPane.Setup receives it.
		/// </summary>
		public void Initialize(UiGlobal uiGlobal, MainWindow mainWindow, DataStructure.ITable table,
			IRecordListPaneContent recordListPaneContent) {
			_uiGlobal = uiGlobal;
			_mainWindow = mainWindow;
			_table = table;

			_aggregateManager = new DataStructure.Aggregate.AggregateManager();
			AggregatePane.Initialize(uiGlobal, table, _aggregateManager);
			_aggregateManager.AggregateItemAdded += AggregateItemAdded;
			_aggregateManager.Aggregated += Aggregated;

			_recordExpansionController = new RecordExpansionController(table, false);

			MenuButton.SetMenuCreator(CreateMenu);

			// The controller reads the table definition while it is built, so the database access
			// lock is held for the whole setup.
			using (Db.BeginAccessLock()) {
				InitializeDataGridController(recordListPaneContent);
			}

			FilterPane.Initialize(uiGlobal, table);
			FilterPane.ConditionChanged += FilterConditionChanged;

			PageControlPane.Initialize(uiGlobal, DataGrid, () => OpenRecordCountSettingWindow());
			// Restores the records-per-page count saved for this table in the layout keeper.
			PageControlPane.Setup(_controller, Main.LayoutKeeper.GetRecordsPerPage(_table.Id));

			// 表示・編集権限に応じてボタン表示

			var dbPermissions = uiGlobal.DbPermissions;

			// New-card and duplicate buttons both open cards for editing, so they are hidden when
			// the table cannot be shown as a card or record changes are not permitted.
			var hideCardCreation = !dbPermissions.IsTableVisible(table.Id,
					DataStructure.Permissions.RecordDisplayFormat.Card)
				|| !dbPermissions.IsRecordEditable(
					DataStructure.Permissions.EditPermissionType.Change, table.Id);
			if (hideCardCreation) {
				NewCardButton.Visibility = Visibility.Collapsed;
				DuplicateButton.Visibility = Visibility.Collapsed;
			}

			if (!dbPermissions.IsRecordEditable(table.Id)) {
				EditingModeButton.Visibility = Visibility.Collapsed;
			}

			// フィールド追加
			AddFieldFlag.Visibility = dbPermissions.CanUpdateTableDefinition(table.Id)
				? Visibility.Visible
				: Visibility.Collapsed;

			// 履歴ボタンの表示制御
			if (!Main.GetSpaceDbPermission(DataStructure.Permissions.DbPermissionType.History)) {
				HistoryButton.Visibility = Visibility.Collapsed;
			}

			// 出力ボタンの表示制御
			if (CardWindow.ShouldHideOutputButton(Main, table)) {
				OutputButton.Visibility = Visibility.Collapsed;
			}
			// イベント処理追加
			NewCardButton.Click += (_, __) => OpenNewCard();
			// If SetEditingMode fails it reverts IsChecked, which raises the opposite handler and
			// calls SetEditingMode with the reverse value.
			EditingModeButton.Checked += (_, __) => SetEditingMode(true);
			EditingModeButton.Unchecked += (_, __) => SetEditingMode(false);
			// The button's tooltip text becomes the caption of any message DuplicateRecords shows.
			DuplicateButton.Click += (_, __) => DuplicateRecords(DuplicateButton.ToolTip?.ToString());
			FavoriteLayoutButton.Click += (_, __) => OpenTableLayoutSetting();
			ConditionalFormattingButton.Click += (_, __) => OpenConditionalFormattingSetting();
			HistoryButton.Click += (_, __) => OpenHistory();
			OutputButton.Click += (_, __) => OpenOutput();

			AggregateButton.Click += (_, __) => AggregatePane.OpenTargetMenu();

			// A user check opens the filter pane, and an uncheck clears its editing contents; both
			// are skipped while _filterButtonDisregard is set.
			FilterButton.Checked += (_, __) => {
				if (_filterButtonDisregard) return;
				FilterPane.UserOpen();
			};
			FilterButton.Unchecked += (_, __) => {
				if (_filterButtonDisregard) return;
				FilterPane.ClearEditingContents();
			};
		}

		/// <summary>
		/// Builds the controller config from the layout saved for the main window;
		/// FieldWidthContent is null when no pane content is passed in.
		/// </summary>
		private void InitializeDataGridController(IRecordListPaneContent recordListPaneContent) {
			var tableLayoutContent = Main.LayoutKeeper.GetTableDataGridLayout(_table.Id, LayoutKeeping.TableWindow.Main);
			var zoomProperty = new ZoomProperty { Table = _table };
			var config = new DataGridController.Config {
				FieldWidthContent = recordListPaneContent?.FieldWidth,
				ZoomValueKeeper = Main.LayoutKeeper.GetZoomValueKeeper(tableLayoutContent, zoomProperty),
				MakeFilterMenuAction = MakeFilterMenu,
				AggregateManager = _aggregateManager,
				RecordOrdering = true,
				FailedAction = result => {
					_uiGlobal.ShowError(result);
				},
				RecordExpansionController = _recordExpansionController,
				GetCardBinderFunc = () => CardRecordListBinder
			};
			// Created before the controller because the controller takes it; its InfoChanged event
			// feeds the main window's status bar.
			_usageInfoManager = new DataGridUsageInfoManager(_table);
			_usageInfoManager.InfoChanged += UsageInfoManagerInfoChanged;

			_controller = new DataGridController(_uiGlobal, DataGrid, _table, config, _usageInfoManager);
			_controller.Helper.AddTableControlPopup(CreateTableHeaderContextMenu);
			_controller.Helper.ShouldUpdateFieldWidthManager = true;

			// The event can arrive after Dispose, so the button is only synced while the
			// controller exists.
			_controller.Refresher.EditingModeChanged += (_, __) => {
				if (IsDisposed) {
					return;
				}
				EditingModeButton.IsChecked = _controller.Refresher.IsEditingMode;
			};
			_controller.TableDeleted += TableDeleted;
			_controller.SchemaChanged += SchemaChanged;
			_controller.OpenRecords += OpenRecords;
			// An aggregate type picked from a field header is remembered as that field's default.
			_controller.Helper.AggregateMenuSelected += (sender, args) => {
				Main.DefaultSettingKeeper.SetAggregateType(args.Field, args.Type);
			};
			// A non-empty record id means the ordering started from a specific record, which is
			// passed as verboseConfirm so an unsorted grid still asks before starting; an empty id
			// skips that question.
			_controller.Helper.RecordOrdering += (sender, args) => {
				var ordered = !args.RecordId.IsEmpty;
				BeginRecordOrder(args.RecordId, ordered);
			};
			_controller.Helper.FieldControlPopup.FieldHidden += (_, __) => ShowFieldHiddenMessage();

			_controller.ActiveRecordChanged += (sender, args) => {
				// カードバインダーの更新はフォーカスが十分に移動してから行う
				Dispatcher.BeginInvoke(new Action(() =>
					CardManager.EnsureBinderConsistency(CardRecordListBinder, _table, args.RecordId)));
			};

			// Both handlers use null-conditional calls because the pane may have no bound card.
			_controller.RecordCollectionChanged += (_, __) => CardRecordListBinder?.UpdatePositionBar();
			_controller.EditStatusChanged += (_, __) => CardRecordListBinder?.UpdatePositionBar();
		}

		/// <summary>
		/// The expand item takes separate callbacks for enabling and for its checked state;
		/// reordering from here starts with no selected record and no extra confirmation.
		/// </summary>
		private void CreateTableHeaderContextMenu(ContextMenu menu) {
			MenuMaker.AddItems(menu,
				MenuMaker.Leaf("階層を展開", ExpandRecordBand, CanExpandRecordBand, IsRecordBandExpanded),
				MenuMaker.Leaf("並び替え...", () => BeginRecordOrder(RecordId.Empty, false)),
				MenuMaker.Leaf("すべて選択 (1ページ分)", SelectAllRecords));
		}

		/// <summary>
		/// Returns null when the controller has no table page.
		/// </summary>
		public TablePage.Position GetPosition(RecordId recordId) => _controller.GetTablePage()?.GetPosition(recordId);

		#endregion

		#region 表示位置管理

		/// <summary>
		/// Re-setting the same binder is ignored; the binding background is shown only when a
		/// binder is attached.
		/// </summary>
		internal void SetBinder(CardRecordListBinder binder) {
			if (CardRecordListBinder == binder) {
				return;
			}

			CardRecordListBinder = binder;
			_bindingBackground.Show(binder != null);
		}

		internal RecordId? MoveActiveRecord(bool toNext, RecordId currentRecordId) =>
				_controller.MoveActiveRecord(toNext, currentRecordId);
		internal RecordId? MoveActiveRecordTo(int dataIndex) => _controller.MoveActiveRecordTo(dataIndex);

		#endregion

		#region 値取得

		/// <summary>
		/// 指定データ番号のレコードを取得する
		/// </summary>
		public DataStructure.IRootRecord GetCommittedRecord(int dataIndex) {
			// Maps a data index on the current page to a visible record id, falling back to
			// RecordId.Empty when there is no page; a deleted record is returned as null.
			using (Db.BeginAccessLock()) {
				var viewRecordId = _controller.GetTablePage()?.GetVisibleRecordId(dataIndex) ?? RecordId.Empty;
				var record = _table.GetRecord(viewRecordId);
				return record.IsDeleted ? null : record;
			}
		}

		#endregion

		#region レコードバンド展開

		internal void ExpandRecordBand() {
			// Flips the default expansion: expanded becomes collapsed and the reverse.
			RecordExpansionController.SetDefaultExpanded(!RecordExpansionController.IsDefaultExpanded);
		}

		internal bool CanExpandRecordBand() {
			// Expanding is only offered when the table has layers; the definition is read under
			// the access lock.
			using (Db.BeginAccessLock()) {
				return Table.HasLayer();
			}
		}

		internal bool IsRecordBandExpanded() => RecordExpansionController.IsDefaultExpanded;

		#endregion

		#region フィールドヘッダーメニュー

		private void ShowFieldHiddenMessage() {
			// The flag is set before the window opens, so a second hide while it is showing does
			// not open another window.
			if (_hasShownFieldHiddenMessage) {
				return;
			}
			_hasShownFieldHiddenMessage = true;
			var ownerWindow = ControlUtility.FindWindow(this);
			SuppressibleMessageWindow.Show(_uiGlobal, UsageMessageType.TableFieldHidden, "フィールド非表示",
				ownerWindow);
		}

		#endregion

		#region 集計

		/// <summary>
		/// Passed to the controller config as the filter menu builder; OpenFilterPane is the
		/// callback that opens the pane when a menu item needs it.
		/// </summary>
		private void MakeFilterMenu(DataStructure.IField field, System.Collections.Generic.IList<object> menuList) {
			FilterPane.MakeFilterMenu(field, menuList, OpenFilterPane);
		}

		/// <summary>
		/// Replacements and null items are ignored, so only genuinely new aggregate items are added
		/// to the aggregate pane.
		/// </summary>
		private void AggregateItemAdded(object sender, DataStructure.Aggregate.AggregateItemEventArgs e) {
			if (e.IsReplace) {
				return;
			}
			if (e.Item is null) {
				return;
			}
			using (Db.BeginAccessLock()) {
				AggregatePane.ItemAdded(_table, e.Item);
			}
		}

		private void Aggregated(object sender, EventArgs e) {
			// BeginInvoke queues the result update on the pane's dispatcher, so it runs on the UI
			// thread after the Aggregated event has returned.
			Dispatcher.BeginInvoke(new Action(AggregatePane.UpdateResult));
		}

		#endregion

		#region 編集モード

		/// <summary>
		/// When the refresher refuses the change, the button is set back to its previous state so
		/// it matches the actual mode.
		/// </summary>
		private void SetEditingMode(bool b) {
			var ok = _controller.Refresher.SetEditingMode(b, true);
			if (!ok) {
				EditingModeButton.IsChecked = !b;
			}
		}

		#endregion

		#region メニュー一覧

		/// <summary>
		/// The zoom item's label is built from the current zoom each time the menu opens.
		/// </summary>
		private void CreateMenu(ContextMenu menu) {
			MenuMaker.AddItems(menu,
				MenuMaker.Leaf("表示フィールド...", ManageDisplayFields),
				MenuMaker.Leaf("フィールドの表示幅...", ManageFieldWidth),
				MenuData.MenuLeaf(ZoomHelper.GetZoomMenu(Zoom), Helper.ZoomBox.ShowZoomWindow),
				MenuMaker.Leaf("1ページのレコード数設定...", OpenRecordCountSettingWindow));
		}

		private void ManageFieldWidth() {
			// Passes the table and its records in view order to the width window, whose checkbox
			// for updating the common table setting starts checked.
			var displayRecords =
				new DisplayRecords(Table, _controller.GetViewOrderedRecordIds());
			var window = new FieldWidthSettingWindow(_uiGlobal,
				"開いている表のフィールド幅を変更します。", Main.LayoutKeeper,
				Helper.FieldWidthController, null, displayRecords) {
					Owner = ControlUtility.FindWindow(this),
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					UpdateTableCommonCheckBox = {IsChecked = true},
				};
			window.ShowDialog();
		}

		private void ManageDisplayFields() {
			var helper = new RecordListPaneFieldDisplayHelper(_uiGlobal, this);
			helper.ShowSetting();
		}

		#endregion

		#region 操作

		/// <summary>
		/// Refuses while any record list pane in the main container is in editing mode, since
		/// choosing the all-tables option changes the page size of every table.
		/// </summary>
		public void OpenRecordCountSettingWindow() {
			if (Main.GetMainPanes<RecordListPane>().Any(p => p.IsEditingMode)) {
				_uiGlobal.ShowMessage("開いているすべてのテーブルで編集モードをオフにして下さい。", "1ページのレコード数設定");
				return;
			}
			var tablePage = _controller.GetTablePage();
			var window = new RecordCountSettingWindow(_uiGlobal, _table, tablePage) {
				Owner = ControlUtility.FindWindow(this),
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};
			var result = window.ShowDialog();
			// A cancelled or closed dialog returns false or null, and nothing is stored.
			if (result != true) {
				return;
			}
			var recordCount = window.RecordsInPage;
			// With IsAllTable the count is stored as the common value, otherwise only for this
			// table's id.
			if (window.IsAllTable) {
				Main.LayoutKeeper.SetRecordsPerPageCommon(recordCount);
			} else {
				Main.LayoutKeeper.SetRecordsPerPage(_table.Id, recordCount);
			}
		}

		internal void SetRecordsInPage(int count) {
			_controller.SetRecordsInPage(count);
		}

		public void SetZoom(int zoom) {
			_controller.Helper.ZoomBox.SetZoom(zoom);
		}

		#region 更新

		/// <summary>
		/// Loaded handler from the markup; it does nothing before Initialize or after Dispose, and
		/// ignores senders that are not RecordSelector.
		/// </summary>
		private void RecordSelectorLoaded(object sender, RoutedEventArgs e) {
			if (_controller is null) {
				return;
			}
			if (!(sender is RecordSelector recordSelector)) {
				return;
			}
			_controller.SetupVisual(recordSelector);
		}

		private void OnClickAddFieldButton(object sender, RoutedEventArgs e) {
			// Walks up from the clicked button to its header area to learn which band's field
			// layout it belongs to, so the new field is added to that band.
			var headerLabelArea = ControlUtility.GetAncestorFromType<HeaderLabelArea>(sender as DependencyObject, false);
			var bandId = DataGridFieldManager.GetBandId(headerLabelArea.FieldLayout);
			Main.TableManager.OpenFieldDefinitionAndAddField(_table.Id, bandId);
		}


		public bool HasDataToCommit() => _controller.HasDataToCommit();

		public async Task<UiSupporting.EditingResult> CommitDataAsync() {
			return await _controller.CommitDataAsync();
		}

		public void LostEditLock() => _controller.LostEditLock();

		/// <summary>
		/// When the controller reports the table deleted, the main window closes this pane.
		/// </summary>
		private void TableDeleted(object sender, EventArgs e) {
			_mainWindow.CloseContent(this);
		}

		#endregion

		#endregion

		#region スキーマ

		private void SchemaChanged(object sender, EventArgs e) {
			// Reloads the saved layout for the table and reapplies it with explicitInitialize
			// after a schema change, then refreshes the names of the aggregate targets.
			var recordListPaneContent = Main.TableLayoutManager.GetLayoutContent(_table.Id);
			SetContent(recordListPaneContent, explicitInitialize: true);
			AggregatePane.UpdateTargetNames();
		}

		#endregion

		#region 絞込み

		/// <summary>
		/// true.Equals treats a null IsChecked as closed.
		/// </summary>
		public bool IsOpenedFilterPane() => true.Equals(FilterButton.IsChecked);

		/// <summary>
		/// Toggling runs the Checked or Unchecked handler, so this opens the pane or clears its
		/// editing contents.
		/// </summary>
		public void SwitchFilterPane() => FilterButton.IsChecked = !IsOpenedFilterPane();

		#endregion

		#region カードを開く

		private void OpenRecords(object sender, RecordsEventArgs e) {
			// A bound card follows a single record, so several records cannot be opened while
			// bound; for example, three ids with a binder show the message and open none.
			if (e.RecordIds.Length > 1 && CardRecordListBinder != null) {
				_uiGlobal.ShowMessage("同時に複数のカードを開くには、カードとの結合を解除して下さい。", "カードを開く");
				return;
			}
			foreach (var recordId in e.RecordIds) {
				Main.CardManager.Open(e.Table, recordId, binder: CardRecordListBinder);
			}
		}


		public void OpenNewCard() {
			if (IsDisposed) {
				return;
			}

			// RecordId.Empty asks the card manager for a new record, bound like any other card
			// when a binder is attached.
			Main.CardManager.Open(_table, RecordId.Empty, binder: CardRecordListBinder);
		}

		#endregion

		#region 削除

		public void DeleteRecords() {
			_controller.DeleteSelectedRecords();
		}

		#endregion

		#region レコードの並び替え

		/// <summary>
		/// 指定のレコードを並び替えます。
		/// </summary>
		public void BeginRecordOrder(RecordId recordId, bool verboseConfirm = false) {
			// Checks permission and editing mode, then asks how to treat any sort on the root band
			// before opening the ordering window; only the first sort field is named in the
			// question.
			var window = ControlUtility.FindWindow(this);

			MessageBoxResult ShowMsg(string msg, MessageBoxButton button = MessageBoxButton.OK) =>
					_uiGlobal.ShowMessage(msg, "レコードの並び替え (任意な順)", button, window);

			// Built up front and filled in by the branch below: Yes also passes the sort fields,
			// so ordering starts from the sorted order, while No starts from the original order.
			var param = new RecordOrderingWindow.Param {RecordListPane = this};

			if (!DbPermissions.AllowRecordOrdering(Table.Id)) {
				_uiGlobal.ShowNotPermittedMessage("レコードの並び替え (任意な順)");
				return;
			}
			if (_controller.IsEditingMode) {
				ShowMsg("レコードの並び替えを行うには、編集モードを解除して下さい。");
				return;
			}

			var rootBandId = Table.GetRootBandId();
			var sortingFields = DataGridSortManager.GetSortingFields(
				DataGridFieldManager.FindFieldLayout(DataGrid.FieldLayouts, rootBandId));
			if (sortingFields.Length > 0) {
				var sorting = sortingFields.First();
				string fieldName;
				using (Db.BeginAccessLock()) {
					fieldName = Table.GetField(sorting.FieldId)?.Name;
				}
				var dirName = DataGridSortManager.GetDirectionName(sorting.Direction);
				var msg = $"現在、「{fieldName}」フィールドの{dirName}です。現在の順序にしてから並び替えを始めますか？"
					+ "\n　はい → 現在の順序にしてから開始"
					+ "\n　いいえ → 元の順序で開始"
					+ "\n　キャンセル → 何もしない";
				switch (ShowMsg(msg, MessageBoxButton.YesNoCancel)) {
				case MessageBoxResult.Yes:
					param.SortingFields = sortingFields;
					param.SelectedRecordId = recordId;
					break;
				case MessageBoxResult.No:
					param.SelectedRecordId = recordId;
					break;
				case MessageBoxResult.Cancel:
					// 並び替えない
					return;
				// A YesNoCancel box cannot return these results, so reaching them throws.
				case MessageBoxResult.OK:
				case MessageBoxResult.None:
				default:
					throw new ArgumentOutOfRangeException();
				}
			} else {
				// Without a sort, confirmation is asked only when verboseConfirm is true.
				if (verboseConfirm) {
					var msg = "レコードの並び替えを始めますか？";
					if (ShowMsg(msg, MessageBoxButton.OKCancel) != MessageBoxResult.OK) {
						return;
					}
				}

				param.SelectedRecordId = recordId;
			}

			// When the window reports no change, the grid is left as it is.
			if (!RecordOrderingWindow.Open(_uiGlobal, Table, window, param)) {
				return;
			}

			// 現在の並びを解除
			if (sortingFields.Length > 0) {
				// The grid sort on the root band is cleared so the new manual order is what shows.
				Helper.SortManager.SortClear(rootBandId);
			}

			// 並び替える前のレイアウト内においてルートバンドにソートフィールドが登録されていた場合 (フィールド A 昇順の表で並び替えた場合)、
			// フィールド A を先頭として並び替えた結果ではないメッセージを出す

			var recordListPaneContent = Main.TableLayoutManager.GetLayoutContent(Table.Id);
			// This checks the saved layout, not the live grid, for a sort on the root band.
			var dataGridSortBandContent = recordListPaneContent?.Sort?.Bands?.FirstOrDefault(b =>
				b.Band == rootBandId.Value);
			var dataGridSortFieldContent = dataGridSortBandContent?.Fields?.FirstOrDefault();
			if (dataGridSortFieldContent != null) {
				DataStructure.IField field;
				using (Db.BeginAccessLock()) {
					// The saved sort stores a field reference that IdCreator turns back into an
					// id; if the field no longer exists, no message is shown.
					var idCreator = new DataStructure.Util.IdCreator(Db);
					var fieldId = idCreator.GetFieldId(Table, dataGridSortFieldContent.Field);
					field = Table.GetField(fieldId);
				}
				if (field != null) {
					var dirName =
						DataGridSortManager.GetDirectionName(dataGridSortFieldContent.Direction);
					var msg = $"標準画面は「{field.Name}」フィールドの{dirName}です。現在の並びを標準画面にするには、お気に入り条件保存で標準画面として保存して下さい。";
					ShowMsg(msg);
				}
			}
		}

		#endregion

		#region 値取得

		public void SelectAllRecords() => _controller.SelectAllRecords();

		public void FixRecord(bool isFixed) {
			_controller.FixRecord(isFixed);
		}

		/// <summary>
		/// 選択している行の ID を取得する
		/// </summary>
		public DataStructure.RecordId[] GetSelectedRecordIds() => _controller.GetSelectedRecordIds();

		/// <summary>
		/// Returns an empty array after Dispose instead of throwing.
		/// </summary>
		public DataStructure.RecordId[] GetViewOrderedRecordIds() {
			if (_controller == null) {
				return Array.Empty<RecordId>();
			}
			return _controller.GetViewOrderedRecordIds();
		}

		private System.Collections.Generic.IList<DataStructure.IRootRecord> GetViewOrderedRecords() {
			using (Db.BeginAccessLock()) {
				// ToArray runs inside the using block, so every record is fetched while the access
				// lock is still held rather than lazily after it is released.
				return GetViewOrderedRecordIds().Select((id) => _table.GetRecord(id)).ToArray();
			}
		}

		private System.Collections.Generic.IList<DataStructure.IRootRecord> GetSelectedRecords() {
			// The two false arguments are passed to the helper as given, and each selected view
			// record is mapped to its target root record.
			return GetRootRecords(
				_controller.Helper.GetSelectedRecords(false, false)
			);
		}

		private static System.Collections.Generic.IList<DataStructure.IRootRecord> GetRootRecords(
				ViewRootRecord[] viewRootRecords) {
			return viewRootRecords.Select((v) => v.GetTargetRootRecord()).ToArray();
		}

		#endregion

		#region 同期 (未使用)

		public void Refresh() => _controller.Refresh();

		#endregion

		#region FilterPane

		private void FilterConditionChanged(object sender, FilterEventArgs e) {
			if (IsDisposed) {
				return;
			}

			// The condition group is built with whether the filter pane is open; a null IsChecked
			// counts as closed.
			var condition = FilterPane.GetConditionGroup(FilterButton.IsChecked ?? false);
			_controller.SetFilter(condition, e.IsAsyncFilter);
		}

		#endregion

		#region 印刷処理用の DataGrid 取得

		/// <summary>
		/// Builds a separate view-mode grid that is not shown on screen, with the same schema
		/// setting and records in view order as the live grid, all under the access lock; when
		/// param is given, it also receives the formatting converter.
		/// </summary>
		public XamDataGrid GetPrintingDataGrid(DataGridParam param = null) {
			using (Db.BeginAccessLock()) {
				var dataGrid = new XamDataGrid();
				ControlUtility.SetupDataGrid(dataGrid, UiSupporting.UiUtilities.DataGridSettingMode.View);

				var schemaSetting = _controller.GetSchemaSetting();
				var viewTable =
						new ViewTable(_uiGlobal, _table, schemaSetting, dataGrid, false);
				var viewRecordId = _controller.GetViewOrderedRecordIds();
				viewTable.UpdateRecords(viewRecordId, Db.Age);

				var fieldManager = new DataGridFieldManager(_uiGlobal.ValueListItemsManager);
				fieldManager.SetColumns(dataGrid.FieldLayouts, viewTable);
				if (param != null) {
					param.FormattingConverter = fieldManager.FormattingConverter;
				}

				// Copies the visual preload mode from the on-screen grid so the printed columns
				// render the same way.
				DataGridUtility.CopyFieldVisualPreLoadMode(DataGrid, dataGrid);

				dataGrid.DataSource = viewTable;

				return dataGrid;
			}
		}

		#endregion

		#region Layout

		/// <summary>
		/// 現在の設定モデルを取得する
		/// </summary>
		public MainPaneContent GetPaneContent() {
			// After Dispose only an error is logged and the method carries on, so Helper and the
			// table page come through as null.
			if (IsDisposed) {
				// テーブルのフィールドを削除して開いている画面がないかチェックすると表示されている画面全てが Dispose されていた
				App.WriteErrorLog("RecordListPane.GetPaneContent after Dispose");
			}
			var tableContent = Main?.TableLayoutManager.GetContent().FindTableContent(_table.Id)?.BaseLayout;
			// Both flags come from the saved base layout and are false when the table has no saved
			// content.
			var filterIsRelativeDate = tableContent?.Filter?.IsRelativeDate ?? false;
			var hasFieldOrder = tableContent?.FieldLayout?.HasFieldOrder ?? false;
			return MainPaneContent.CreateRecordList(_table, GetFilterContent(filterIsRelativeDate), AggregatePane.GetContent(), _recordExpansionController, _controller?.GetTablePage())
			.GetTableLayoutContent<MainPaneContent>(DataGrid, hasFieldOrder, Helper?.FieldWidthController, Helper?.SortManager, _uiGlobal.GlobalSetting);
		}

		/// <summary>
		/// Each boolean includes its part or leaves it null; field widths are never included here.
		/// </summary>
		public LayoutContent GetLayoutContent(bool filter, bool filterIsRelativeDate, bool sort, bool field,
				bool fieldOrder, bool aggregate, bool saveExpansion, RecordPosition position) {
			var tableLayoutContent = new LayoutContent {
				Filter = filter ? GetFilterContent(filterIsRelativeDate) : null,
				Aggregate = aggregate ? AggregatePane.GetContent() : null,
				IsDefaultExpanded = saveExpansion ? _recordExpansionController.IsDefaultExpanded : (bool?)null,
				Position = position
			};
			return tableLayoutContent.GetTableLayoutContent<LayoutContent>(field ? DataGrid : null, fieldOrder,
				null, sort ? Helper.SortManager : null, _uiGlobal.GlobalSetting);
		}

		/// <summary>
		/// 設定モデルを反映する
		/// </summary>
		public void SetContent(IRecordListPaneContent paneContent, bool explicitInitialize = false) {
			// A null content is ignored. The filter is applied first, then the grid layout and the
			// aggregates; MainPaneContent then restores the page and expansion state, while
			// LayoutContent sets the default expansion and jumps to the saved record position.
			if (paneContent is null) {
				return;
			}
			var filterContent = paneContent.Filter;
			SetFilter(filterContent, explicitInitialize);
			paneContent.SetTableLayoutContent(
				explicitInitialize, _table, DataGrid, Helper.SortManager, _uiGlobal.GlobalSetting);
			AggregatePane.SetContent(paneContent.Aggregate, explicitInitialize);
			if (paneContent is MainPaneContent mpc) {
				if (mpc.CurrentPage.HasValue) {
					_controller.SetCurrentPage(mpc.CurrentPage.Value);
				}
				if (mpc.RecordExpansion != null) {
					_recordExpansionController.SetContent(mpc.RecordExpansion);
				}
				return;
			}
			if (paneContent is LayoutContent tableLayoutContent) {
				if (tableLayoutContent.IsDefaultExpanded != null) {
					_recordExpansionController.SetDefaultExpanded(tableLayoutContent.IsDefaultExpanded.Value);
				}
				_controller.JumpRecordTo(tableLayoutContent.Position);
			}
		}

		/// <summary>
		/// A null filter content leaves the current filter untouched.
		/// </summary>
		private void SetFilter(FilterContent filterContent, bool explicitInitialize) {
			if (filterContent == null) {
				return;
			}

			// 絞込みボタンの Checked・Unchecked 時の処理をさせないための処理
			_filterButtonDisregard = true;

			// The context menu stays disabled while the button and the filter are set.
			using (FilterPane.DisableContextMenu()) {
				FilterButton.IsChecked = filterContent.IsFilterOpened;
				FilterPane.SetFilter(filterContent, explicitInitialize);
			}

			_filterButtonDisregard = false;
		}

		/// <summary>
		/// 絞込みボタンの On Off による反応しない処理はこの画面では絞込みボタンの Click による処理がないからいらないけどその辺のミスを防ぐため
		/// </summary>
		private void OpenFilterPane() {
			// Called through the filter menu: checks the button without running the user-open
			// handler.
			_filterButtonDisregard = true;

			using (FilterPane.DisableContextMenu()) {
				FilterButton.IsChecked = true;
			}

			_filterButtonDisregard = false;
		}

		#endregion

		public void ShareNameChanged() {
		}

		#region イベント処理

		private void UsageInfoManagerInfoChanged(object sender, EventArgs e) {
			// Only the active record list pane writes to the shared status bar.
			if (this == _mainWindow.GetActiveRecordListPane()) {
				SetMainPaneStatusMessage();
			}
		}

		/// <summary>
		/// Returns false when there is no main window; message and action are null when no usage
		/// info exists.
		/// </summary>
		public bool SetMainPaneStatusMessage() {
			if (_mainWindow == null) {
				return false;
			}
			// _controller 破棄後にアップデートが行われると落ちるから
			var info = _usageInfoManager?.Info;
			_mainWindow.SetStatusMessage(
				StatusMessageType.MainPaneInfo, info?.Message, info?.Action, false);
			return true;
		}

		#endregion
		#region 絞り込み・並び替え10

		private FilterContent GetFilterContent(bool filterIsRelativeDate) {
			var content = FilterPane.GetContent();
			// Records whether the pane is open, with null counted as closed.
			content.IsFilterOpened = FilterButton.IsChecked.GetValueOrDefault();
			// For relative-date filters the base date is set to today's date serial, so saved
			// relative ranges are measured from the day of saving.
			if (filterIsRelativeDate) {
				content.BaseDateSerial = UtilitiesLib.Basic.TimeUtility.GetDateSerial(DateTime.Today);
			}
			return content;
		}
		#endregion

		#region ツールボタン処理

		/// <summary>
		/// With nothing selected it shows a message; otherwise the helper's count check may stop
		/// it, and each duplicate opens as a new card prefilled with that record's content.
		/// </summary>
		public void DuplicateRecords(string caption) {
			ViewRootRecord[] viewRootRecords = _controller.Helper.GetSelectedRecords(false, false);
			if (viewRootRecords.Length == 0) {
				_uiGlobal.ShowMessage("複製するレコードを選択して下さい。", caption);
				return;
			}
			if (!Helper.CardTargetCountCheck(viewRootRecords.Length, caption)) {
				return;
			}
			foreach (var record in DuplicateContentRecords(viewRootRecords)) {
				_uiGlobal.CardManager.Open(_table, RecordId.Empty, binder: CardRecordListBinder, contentRecord: record);
			}
		}

		private System.Collections.Generic.IEnumerable<DataStructure.IRootRecord> DuplicateContentRecords(
			ViewRootRecord[] viewRootRecords) {
			using (Db.BeginAccessLock()) {
				// ToArray makes each duplicate while the access lock is held.
				return viewRootRecords.Select(record => record.GetTargetRootRecord().Duplicate()).ToArray();
			}
		}

		#endregion

		#region ツールバー補助処理

		private void OpenTableLayoutSetting() {
			var window = ControlUtility.FindWindow(this);
			Main.TableLayoutManager.OpenSavingWindow(_uiGlobal, this, window);
		}

		private void OpenConditionalFormattingSetting() {
			var window = ControlUtility.FindWindow(this);
			Main.ConditionalFormattingManager.OpenConditionalFormattingWindow(_uiGlobal, this.Table, window);
		}

		private void OpenHistory() {
			var manager = DbHistoryManager.GetInstance();
			// The ids are read, but the history window is opened with a filter built from the
			// database and table id.
			var recordIds = _controller.GetSelectedRecordIds();
			var filterParam = manager.GetFilterParam(Db, Table.Id);
			manager.OpenHistory(_uiGlobal, Db.ShareDbId, filterParam);
		}

		private void OpenOutput() {
			// The output manager gets functions rather than lists, so records are gathered in view
			// order or from the selection only when output needs them.
			var outputProperties = new OutputProperties {
				GetShownRecordsFunc = GetViewOrderedRecords,
				GetSelectedRecordsFunc = GetSelectedRecords,
			};
			Main.OutputManager.OutputStart(_uiGlobal, Table, outputProperties, OutputManager.OpenFrom.Table);
		}

		#endregion


		/// <summary>
		/// Carries the formatting converter back out of GetPrintingDataGrid.
		/// </summary>
		public class DataGridParam {
			public ViewRecordFormattingConverter FormattingConverter { get; set; }
		}

		public class ZoomProperty : IZoomProperty {
			public DataStructure.ITable Table { get; set; }

			/// <summary>
			/// Table must be set before the title is asked for, since its name is read here.
			/// </summary>
			public string GetZoomTitle() => "「" + Table.Name + "」テーブルの拡大率指定";
		}


		public void Dispose() {
			// A second call returns at once. The zoom is stored before the controller is disposed,
			// because Helper and its zoom box are no longer reachable afterwards.
			if (_controller is null) {
				return;
			}
			CardRecordListBinder?.ClearBind();
			_lastZoom = Zoom;
			_controller.Dispose();
			_controller = null;
		}

		public int Zoom => IsDisposed ? _lastZoom : Helper.ZoomBox.Zoom;

		/// <summary>
		/// Formats through an anonymous type, for example "{ Type = RecordListPane, TableName =
		/// Orders }", with an empty table name before Initialize.
		/// </summary>
		public override string ToString() => new { Type = GetType().Name, TableName }.ToString();

		[System.Diagnostics.Conditional("DEBUG")]
		private void VerifyInitialize() {
		}

		public UiSupporting.DataGrid.RecordExpansionController RecordExpansionController {
			get => _recordExpansionController;
		}
	}
}
