/*
 * Shows one table's records in a borderless drop-down grid, with a filter pane, so the user can
 * pick one record or, for a multi-value field, check several. ShowPopup applies any deferred data
 * change, sets zoom, selection and position, and then makes the window visible. HidePopup queues
 * the hiding, raises Ended, clears the selection and hands the window back to the manager. Data
 * changes arrive through UpdateUi, and filter changes arrive through FilterConditionChanged; both
 * refilter through UpdateViewRecords into the ViewTable bound to the grid. While IsAlive is true,
 * a close request only hides the window; Delete is what really closes it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Infragistics.Windows;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Ribbon;
using DataStructure;
using DataStructure.Aggregate;
using DataStructure.Filter;
using Main.Data;
using Main.LayoutKeeping;
using Main.LayoutKeeping.FieldDisplay;
using Main.LayoutKeeping.FieldWidth;
using Main.Parts.Filter;
using UiSupporting.DataGrid;
using UiSupporting.Managers;
using UiSupporting.Menu;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UiSupporting.ValueList;
using JetBrains.Annotations;
using UiSupporting;
using UtilitiesLib.Log;
using UtilitiesLib.Collections;
using DataStructure.Settings;

namespace Main.Parts.RecordSelection
{
	/// <summary>
	/// ドロップダウンリスト
	/// </summary>
	public partial class RecordSelectionWindow: IRecordSelectionWindow
	{
		//* タイトルバーなし、Alt-F4を無効にしている

		#region 型定義

		/// <summary>
		/// ウィンドウの位置方法
		/// </summary>
		private enum LocationMode
		{
			/// <summary>
			///  内部でサイズを変更している
			/// </summary>
			Initializing,
			/// <summary>
			/// 表示後に更新した状態、アプリケーション上部に固定する
			/// </summary>
			TopFixed,
			/// <summary>
			/// ユーザーがサイズ変更、移動をした状態、自動でウィンドウ位置を変更しない
			/// </summary>
			UserDecision,
		}

		#endregion

		// ReSharper disable IdentifierTypo

		private static readonly Logger Log = Logger.Get(nameof(RecordSelectionWindow), false);

		private const bool TimeLog = false;

		// ReSharper restore IdentifierTypo

		private readonly UiGlobal _uiGlobal;
		private readonly ITable _table;
		private readonly RecordSelectionManager _manager;
		/// <summary>
		/// Layout applied when the ViewTable is first built; later rebuilds take the grid's current
		/// layout instead.
		/// </summary>
		private readonly RecordSelectionLayoutContent _initialLayoutContent;

		/// <summary>
		/// Prevents overlapping SetFilter runs; a condition that arrives during a run is only
		/// stored in _conditionGroup, and the running loop in UpdateViewRecords picks it up.
		/// </summary>
		private readonly NonReentrantBlock _setFilterBlock = new NonReentrantBlock();
		/// <summary>
		/// Makes ShowPopup ignore calls that arrive while a previous show is still awaiting.
		/// </summary>
		private readonly NonReentrantBlock _showPopupBlock = new NonReentrantBlock();
		/// <summary>
		/// Held while SetWindowLocation runs, so a size change caused by its own positioning only
		/// sets _retrySetWindowLocation instead of starting a second pass.
		/// </summary>
		private readonly NonReentrantBlock _windowLocationBlock = new NonReentrantBlock();
		private readonly DataGridRefresher _dataGridRefresher;
		private readonly DataGridFieldManager _fieldManager;
		private readonly DataGridFieldWidthController _fieldWidthController;
		private readonly DataGridSortManager _sortManager;
		private readonly FieldControlPopup _fieldControlPopup;
		private readonly DataGridZoomBox _zoomBox;
		/// <summary>
		/// Grid data source, replaced whenever the schema changes; UpdateViewRecords compares
		/// against it to discard results computed for a replaced table.
		/// </summary>
		private ViewTable _viewTable;
		/// <summary>
		/// First data change received while hidden; ShowPopupInternal applies it before showing,
		/// and UpdateUiReal clears it in its finally block.
		/// </summary>
		private DataChangeInfo _pendingChangeInfo;
		/// <summary>
		/// Age passed to the last UpdateViewRecords; filter changes carry no change info, so they
		/// reuse this age.
		/// </summary>
		private long _lastAgeOnUpdateRecords;
		/// <summary>
		/// Most recently requested condition, compared by reference; UpdateViewRecords loops until
		/// its result matches this value.
		/// </summary>
		private FilterConditionGroup _conditionGroup;
		/// <summary>
		/// While true, the FilterButton Checked and Unchecked handlers ignore the change because
		/// code made it.
		/// </summary>
		private bool _filterButtonDisregard;
		/// <summary>
		/// Reset to Initializing on each show and moved to TopFixed after 500 ms visible or on a
		/// filter change; UserDecision makes SetWindowLocation return without moving.
		/// </summary>
		private LocationMode _locationMode;
		/// <summary>
		/// Set when positioning is requested during a running pass; the do/while loop in
		/// SetWindowLocation repeats until no request came in.
		/// </summary>
		private bool _retrySetWindowLocation;
		/// <summary>
		/// Record under the pointer at left-button down, or null for headers and scrollbars; the
		/// button-up handler uses it to decide whether the click hit a record.
		/// </summary>
		private ViewRootRecord _downingViewRootRecord;

		/// <summary>
		/// True while shown for a multi-value field: records are toggled by checks, and the result
		/// comes from checked records instead of grid selection.
		/// </summary>
		private bool _isMultiValue;

		/// <summary>
		/// Set when a settings dialog reports a change; the next time the window becomes visible it
		/// re-sizes to its content.
		/// </summary>
		private bool _requestWindowSizeAdjust;

		#region プロパティ

		private MainContainer Main => _uiGlobal.Container<MainContainer>();

		private IDatabase Db => _uiGlobal.Db;

		public ITable Table => _table;
		public TableId TableId => _table.Id;

		public UIElement TargetElement { get; private set; }

		/// <summary>
		/// Cleared by Delete; it lets WindowClosing allow the close and makes UpdateViewRecords
		/// drop its result.
		/// </summary>
		public bool IsAlive { get; private set; } = true;

		#endregion

		#region イベント

		/// <summary>
		/// Both events start with empty handlers, so raising them needs no null check.
		/// </summary>
		public event EventHandler SelectedRecordsChanged = (a, b) => {};
		public event EventHandler Ended = (a, b) => {};

		#endregion

		#region 初期化

		/// <summary>
		/// layoutContent and filterContent may be null. Null filter content leaves the filter
		/// closed and the search panel collapsed.
		/// </summary>
		public RecordSelectionWindow([NotNull] UiGlobal uiGlobal, [NotNull] ITable table, [NotNull] RecordSelectionManager manager, RecordSelectionLayoutContent layoutContent, [CanBeNull] FilterContent filterContent)
		{
			InitializeComponent();

			_uiGlobal = uiGlobal;
			_table = table;
			_manager = manager;
			_initialLayoutContent = layoutContent;

			ControlUtility.SetupDataGrid(ListDataGrid, DataGridSettingMode.Select);
			ListDataGrid.FieldLayoutSettings.SelectionTypeRecord = SelectionType.Single;
			ListDataGrid.FieldLayoutSettings.AllowFieldMoving = AllowFieldMoving.WithinLogicalRow;

			_dataGridRefresher = new DataGridRefresher(ListDataGrid, table);
			_fieldWidthController = new DataGridFieldWidthController(ListDataGrid, table, uiGlobal.FieldWidthManager, layoutContent?.FieldWidth);
			// The same width controller is shared with the field manager so that new columns take
			// their widths from it; the sort manager and header popup share this field manager.
			_fieldManager = new DataGridFieldManager(uiGlobal.ValueListItemsManager, null, null, _fieldWidthController);
			_sortManager = new DataGridSortManager(ListDataGrid, _fieldManager);

			_fieldControlPopup = new FieldControlPopup(ListDataGrid, uiGlobal.HoverPopupKeyState, CreateHeaderContextMenu, _fieldManager);
			_zoomBox = new DataGridZoomBox(null);

			SearchAreaExpander.SetButtonName("検索を開く", "検索を閉じる");
			MenuButton.SetMenuCreator(CreateTableMenu);

			FilterPane.Initialize(uiGlobal, table);
			FilterPane.ConditionChanged += FilterConditionChanged;
			// A user toggle opens the pane for editing, and unchecking clears edited content; both
			// are skipped while SetFilter or OpenFilterPane changes the button.
			FilterButton.Checked += (a, b) =>
			{
				if (_filterButtonDisregard)
					return;

				FilterPane.UserOpen();
			};
			FilterButton.Unchecked += (a, b) =>
			{
				if (_filterButtonDisregard)
					return;

				FilterPane.ClearEditingContents();
			};

			// 初期設定内容を適用する
			SetFilter(filterContent);

			IsVisibleChanged += WindowIsVisibleChanged;
			LostKeyboardFocus += WindowLostKeyboardFocus;
			KeyDown += WindowKeyDown;
			Closing += WindowClosing;
			BaseGrid.SizeChanged += BaseGridSizeChanged;
			ListDataGrid.Loaded += ListDataGridLoaded;
			ListDataGrid.KeyDown += ListDataGridKeyDown;
			ListDataGrid.FieldPositionChanging += ListDataGridFieldPositionChanging;
			ListDataGrid.SelectedItemsChanged += ListDataGridSelectedItemsChanged;
			ListDataGrid.PreviewMouseLeftButtonDown += ListDataGridPreviewMouseLeftButtonDown;
			ListDataGrid.PreviewMouseLeftButtonUp += ListDataGridPreviewMouseLeftButtonUp;
			// From here on, data changes reach UpdateUi.
			_uiGlobal.RegisterDataChanged(ListDataGrid, UpdateUi, true, false);
		}

		private void ListDataGridLoaded(object sender, RoutedEventArgs e)
		{
			// Detaches itself, so the zoom box is attached to the grid only on the first load.
			ListDataGrid.Loaded -= ListDataGridLoaded;
			_zoomBox.DataGridLoaded(ListDataGrid);
		}

		private void CreateHeaderContextMenu(ContextMenu menu, LabelPresenter labelPresenter)
		{
			Field field = labelPresenter.Field;
			var dbField = DataGridFieldManager.GetDbField(field, true);

			// Menu groups are sorting, filtering, fixing or hiding the field, and automatic width;
			// dbField is passed for the filter entry.
			MenuMaker.AddItems(menu, _sortManager.MakeAscendingMenu(field), _sortManager.MakeDescendingMenu(field), new Separator(),
				DataGridHelper.MakeFilterMenu(dbField, MakeFilterMenu), new Separator(), DataGridHelper.MakeFieldFixMenu(_fieldControlPopup, field), DataGridHelper.MakeFieldHiddenMenu(_fieldControlPopup, field), new Separator(), _fieldWidthController.MakeAutoWidthMenu(field));
		}

		private void MakeFilterMenu(IField field, IList<object> menuList)
		{
			// OpenFilterPane is passed as a callback, so choosing a filter item also makes the
			// search panel visible and checks the button.
			FilterPane.MakeFilterMenu(field, menuList, OpenFilterPane);
		}

		private void CreateTableMenu(ContextMenu menu)
		{
			MenuMaker.AddItems(menu, MenuMaker.Leaf("表示フィールド...", ManageDisplayFields), MenuMaker.Leaf("フィールドの表示幅...", ManageFieldWidth));
		}

		private void ManageFieldWidth()
		{
			string title = "「" + Table.Name + "」選択ドロップダウンリストのフィールド幅を変更します。";
			// The dialog receives the record ids currently shown, in view order.
			var displayRecords = new DisplayRecords(Table, _viewTable.GetViewOrderedRecordIds());

			var win = new FieldWidthSettingWindow(_uiGlobal, title, Main.LayoutKeeper, _fieldWidthController, null, displayRecords) { Owner = ControlUtility.FindWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner };

			// Only a true dialog result requests the re-size on the next show.
			if (win.ShowDialog().GetValueOrDefault())
			{
				// 変更された場合
				_requestWindowSizeAdjust = true;
			}
		}

		private void ManageDisplayFields()
		{
			var fieldDisplayHelper = new RecordSelectionFieldDisplayHelper(_uiGlobal, this);

			if (fieldDisplayHelper.ShowSetting())
			{
				_requestWindowSizeAdjust = true;
			}
		}

		#endregion

		#region IRecordSelectionWindow

		/// <summary>
		/// Builds new content from the grid's current state: widths, sort and, when hasFieldOrder
		/// asks for it, field order.
		/// </summary>
		public RecordSelectionLayoutContent GetLayoutContent(bool? hasFieldOrder) => new RecordSelectionLayoutContent().GetTableLayoutContent(ListDataGrid, hasFieldOrder, _fieldWidthController, _sortManager, _uiGlobal.GlobalSetting);

		public void SetLayoutContent(RecordSelectionLayoutContent content, bool explicitInitialize)
		{
			// Null content is ignored, and the current layout is kept.
			if (content != null)
				content.SetTableLayoutContent(explicitInitialize, _table, ListDataGrid, _sortManager, _uiGlobal.GlobalSetting);
		}

		public FilterContent GetFilterContent()
		{
			var filterContent = FilterPane.GetContent();

			// Adds the button and panel state to the pane content so that SetFilter(FilterContent)
			// can restore all three.
			filterContent.IsFilterOpened = FilterButton.IsChecked.GetValueOrDefault();
			filterContent.IsPaneVisible = SearchPanel.Visibility == Visibility.Visible;
			return filterContent;
		}

		private void SetFilter(FilterContent filterContent)
		{
			if (filterContent == null)
			{
				FilterButton.IsChecked = false;
				SearchPanel.Visibility = Visibility.Collapsed;
			}
			else
			{
				// Checkedが呼ばれるが、発生元が明らかなので、Checkedイベントを無効にする
				_filterButtonDisregard = true;

				// Conditions, button state and panel visibility are applied with the pane's
				// context menu disabled.
				using (FilterPane.DisableContextMenu())
				{
					FilterPane.SetFilter(filterContent, false);
					FilterButton.IsChecked = filterContent.IsFilterOpened;
					SearchPanel.Visibility = filterContent.IsPaneVisible ? Visibility.Visible : Visibility.Collapsed;
				}

				// Reset only after IsChecked has been set, so the Checked handler skips UserOpen
				// for this change.
				_filterButtonDisregard = false;
			}
		}

		private void OpenFilterPane()
		{
			// Checkedが呼ばれるが、発生元が明らかなので、Checkedイベントを無効にする
			_filterButtonDisregard = true;

			using (FilterPane.DisableContextMenu())
			{
				// 確実に閲覧可能とする
				SearchPanel.Visibility = Visibility.Visible;
				FilterButton.IsChecked = true;
			}

			_filterButtonDisregard = false;
		}

		public void Delete()
		{
			// A second call returns at once.
			if (! IsAlive)
				return;

			// Cleared before Close so that WindowClosing lets the close proceed instead of hiding.
			IsAlive = false;
			Close();

			_manager.Delete(this);
		}

		#endregion

		#region 外部イベント

		private void WindowLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			// このウィンドウ内に移動した場合
			if (IsKeyboardFocusWithin)
				return;

			ProcessLostFocus();
		}

		/// <summary>
		/// Focus that goes into a context menu or popup is followed: this waits until that element
		/// loses focus and then checks again. Otherwise the manager is told which
		/// RecordSelectionWindow, or none, now holds focus.
		/// </summary>
		private void ProcessLostFocus()
		{
			var focused = Keyboard.FocusedElement as DependencyObject;
			if (focused != null)
			{
				// コンテキストメニュー、ポップアップ内にフォーカス移動した場合は、その要素についてのLostKeyboardFocusが発行されるのを待つ
				if (ControlUtility.GetAncestorFromType<ContextMenu>(focused, false) != null || ControlUtility.GetAncestorFromType<Popup>(focused, false) != null)
				{
					Keyboard.AddLostKeyboardFocusHandler(focused, LostKeyboardFocusHandler);
					return;
				}
			}

			var win = ControlUtility.GetAncestorFromType<RecordSelectionWindow>(focused, false);
			_manager.KeyboardFocusMoved(this, win);
		}

		/// <summary>
		/// 二回目のKeyboardFocus移動を受けるハンドラ
		/// </summary>
		private void LostKeyboardFocusHandler(object sender, KeyboardFocusChangedEventArgs e)
		{
			var focused = sender as DependencyObject;
			if (focused != null)
				Keyboard.RemoveLostKeyboardFocusHandler(focused, LostKeyboardFocusHandler);

			ProcessLostFocus();
		}

		private void WindowKeyDown(object sender, KeyEventArgs e)
		{
			// Escape hides the popup; the selection is left as it is.
			if (e.Key == Key.Escape)
				HidePopup();
		}

		private void ListDataGridKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Return:
					// Enter hides the popup and keeps the current selection.
					HidePopup();
					break;

				case Key.Space:
					if (_isMultiValue)
					{
						// UltimateParentRecord maps a child row to its root record, so Space
						// toggles the check of the whole record.
						var viewRootRecord = (ListDataGrid.ActiveRecord?.UltimateParentRecord as DataRecord)?.DataItem as ViewRootRecord;
						if (viewRootRecord != null)
							viewRootRecord.IsChecked = ! viewRootRecord.IsChecked;
					}
					break;

				default:
					break;
			}
		}

		/// <summary>
		/// フィールド(列)位置を変更する場合のイベント(前)
		/// </summary>
		private void ListDataGridFieldPositionChanging(object sender, FieldPositionChangingEventArgs e)
		{
			CheckFieldPositionChanging(e);
		}

		#endregion

		#region ウィンドウイベント

		private void CheckFieldPositionChanging(FieldPositionChangingEventArgs args)
		{
			// 列移動の場合
			if (args.ChangeReason == FieldPositionChangeReason.Moved)
			{
				// A user column drag is cancelled unless the field layout keeps a custom field
				// order; the message tells the user how to allow it.
				if (! DataGridFieldManager.GetKeepFieldOrder(args.Field.Name, ListDataGrid.FieldLayouts))
				{
					args.Cancel = true;
					_uiGlobal.ShowMessage("列を移動するにはドロップダウンリスト内の検索エリアを開き、右端▼メニュー「表示フィールド...」にて、フィールド順を「カスタム」にして下さい。", "列の移動");
				}
			}
		}

		private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (! IsAlive)
				return;

			// While alive, a close request is cancelled and turned into hiding, so this window
			// instance is reused.
			e.Cancel = true;
			HidePopup();
		}

		private void BaseGridSizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Each size change of the content moves the window relative to its target again.
			SetWindowLocation();
		}

		private async void WindowIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (! IsVisible)
				return;

			if (_requestWindowSizeAdjust)
			{
				// Switching to Manual and back to WidthAndHeight makes the window measure its
				// content again after field settings changed.
				SizeToContent = SizeToContent.Manual;
				SizeToContent = SizeToContent.WidthAndHeight;
				_requestWindowSizeAdjust = false;
			}

			// During the first 500 ms, size changes are positioned in Initializing mode; after
			// that, SetWindowLocation passes topFixed as true.
			await Task.Delay(500);
			// ウィンドウ位置を上端固定にする
			TopFixedLocationMode();
		}

		private void TopFixedLocationMode()
		{
			if (! IsVisible)
				return;

			// Only Initializing moves to TopFixed; UserDecision is left alone, and nothing changes
			// if the window is hidden by then.
			if (_locationMode == LocationMode.Initializing)
				_locationMode = LocationMode.TopFixed;
		}

		/// <summary>
		/// ターゲットのUIエレメントを基準に、位置調整する
		/// </summary>
		private async void SetWindowLocation()
		{
			// 対象を失った場合
			if (TargetElement == null)
				return;

			// 手動設定モードの場合
			if (_locationMode == LocationMode.UserDecision)
				return;

			// 内部でウィンドウサイズを調整中の場合
			if (_windowLocationBlock.IsRunning)
			{
				// 後で呼ぶフラグを立てる
				_retrySetWindowLocation = true;
				// The running pass repeats its loop for this request, so no second pass starts.
				return;
			}

			// The guard stays held across the awaits below, so the retry flag covers the whole
			// pass.
			using (_windowLocationBlock.Guard())
			{
				// キャプチャ中は、プログラムでイベント操作できないため待機する
				while (Mouse.Captured != null)
				{
					// Polls every 100 ms while the mouse is captured; it stops if HidePopup
					// cleared the target meanwhile.
					await Task.Delay(100);

					// 対象を失った場合
					if (TargetElement == null)
						return;
				}

				// Mode is read once, so a change during the loop applies only to the next call.
				bool topFixedMode = _locationMode == LocationMode.TopFixed;

				// A size change raised by the positioning re-enters this method, which only sets
				// the flag, and the loop positions once more.
				do
				{
					_retrySetWindowLocation = false;

					ControlUtility.SetWindowLocation(this, TargetElement, true, true, topFixedMode);
				}
				while (_retrySetWindowLocation);
			}
		}

		private void ListDataGridSelectedItemsChanged(object sender, SelectedItemsChangedEventArgs e)
		{
			// In multi-value mode, checks raise the event instead; events while hidden are
			// ignored, so resets done while hidden raise nothing.
			if (_isMultiValue)
				return;

			if (! IsVisible)
				return;

			SelectedRecordsChanged(this, EventArgs.Empty);
		}

		private void ViewTableRecordCheckChanged(object sender, EventArgs e)
		{
			// Mirror of ListDataGridSelectedItemsChanged: only check changes in multi-value mode
			// while visible raise SelectedRecordsChanged.
			if (! _isMultiValue)
				return;

			if (! IsVisible)
				return;

			SelectedRecordsChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// グリッド上のマウスクリック
		/// </summary>
		private void ListDataGridPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// スクロールバーなどの場合はnull
			var viewRootRecord = GetViewRootRecord(e.OriginalSource as DependencyObject);
			// Stored before the mode test, so the button-up handler works in both modes.
			_downingViewRootRecord = viewRootRecord;

			// 複数値ではない場合
			if (! _isMultiValue)
				return;

			// レコード選択欄、フィールドが対象の場合はnull
			if (viewRootRecord == null)
				return;

			// In multi-value mode, a click on a record cell toggles its check at button down.
			viewRootRecord.IsChecked = ! viewRootRecord.IsChecked;
		}

		/// <summary>
		/// グリッド上のマウスクリック離し
		/// </summary>
		private void ListDataGridPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// The stored record is cleared on every button up; in single-value mode, only a press
			// that began on a record cell hides the popup.
			var done = _downingViewRootRecord != null;
			_downingViewRootRecord = null;

			// 複数値の場合
			if (_isMultiValue)
				return;

			// レコードクリックの場合
			if (done)
				HidePopup();
		}

		/// <summary>
		/// デスティネーションからレコードを求める
		/// </summary>
		/// <returns>ヘッダクリック等の場合はnull</returns>
		[CanBeNull]
		private static ViewRootRecord GetViewRootRecord([CanBeNull] DependencyObject source)
		{
			if (source == null)
				return null;

			// Record selector areas, headers and scrollbars have no CellValuePresenter above them,
			// so they give null.
			var cellValuePresenter = Utilities.GetAncestorFromType(source, typeof(CellValuePresenter), true) as CellValuePresenter;

			// 行選択は除く
			if (cellValuePresenter == null)
				return null;

			// Child rows map to their top-level record.
			var record = cellValuePresenter.Record.UltimateParentRecord as DataRecord;
			if (record == null)
				return null;

			return record.DataItem as ViewRootRecord;
		}

		private ViewTable GetViewTable() => ListDataGrid.DataSource as ViewTable;

		public RecordId[] GetSelectedRecordIds()
		{
			// Multi-value mode returns checked records and ignores grid selection.
			if (_isMultiValue)
				return GetViewTable().GetCheckedRecordIds();

			SelectedRecordCollection records = ListDataGrid.SelectedItems.Records;

			var selectedRecordIds = new List<RecordId>();

			// Grid records without a root record are skipped.
			foreach (Record record in records)
			{
				var viewRootRecord = DataGridHelper.GetViewRootRecord(record);
				if (viewRootRecord != null)
					selectedRecordIds.Add(viewRootRecord.RecordId);
			}

			return selectedRecordIds.ToArray();
		}

		/// <summary>
		/// 表示内容を更新する
		/// </summary>
		private async void UpdateUi(DataChangeInfo changeInfo)
		{
			if (_table.IsDeleted)
			{
				// Once the table is deleted, this window is deleted as well.
				Delete();
				return;
			}

			if (! IsVisible)
			{
				// While hidden, only the first change is kept; later ones are not stored, and
				// ShowPopupInternal applies the kept one.
				if (_pendingChangeInfo == null)
					_pendingChangeInfo = changeInfo;
				return;
			}

			await UpdateUiReal(changeInfo);
		}

		/// <summary>
		/// UpdateUiの内容、ただしイベントで同期的に実行される場合もある
		/// </summary>
		private async Task UpdateUiReal(DataChangeInfo changeInfo)
		{
			try
			{
				// Ages are compared with the change's LastDbAge. For example, lastAge 10 with
				// schema age 12 rebuilds the ViewTable and refilters; link age 12 only refilters;
				// a newer Db.Age or IsNowUpdated only refreshes the grid.
				using (Db.BeginAccessLock())
				{
					long lastAge = changeInfo.LastDbAge;
					bool upeateViewRecords = false;

					// スキーマが変更されている場合
					if (lastAge<_table.GetSchemaDynamicAge())
					{
						UpdateViewTable(changeInfo.IsInitializing);
						upeateViewRecords = true;
					}
					else
					{
						// 項目リンク情報が変更されている場合
						if (lastAge<_table.GetLinkAge())
							upeateViewRecords = true;
					}

					if (upeateViewRecords)
					{
						// Returns without the plain refresh below after refiltering.
						await UpdateViewRecords(lastAge);
						return;
					}

					if (lastAge<Db.Age || changeInfo.IsNowUpdated)
						_dataGridRefresher.Refresh(false);
				}
			}
			finally
			{
				// Cleared even on failure or an early return, so a deferred change is not applied
				// twice.
				_pendingChangeInfo = null;
			}
		}

		private void UpdateViewTable(bool isInitializing)
		{
			// The first build uses the constructor's layout; later rebuilds save the grid's
			// current layout first, so field order, widths and sort survive the rebuild.
			RecordSelectionLayoutContent layoutContent = isInitializing ? _initialLayoutContent : GetLayoutContent(RecordSelectionLayoutContent.HasFieldOrder);
			SetupDataGrid(_uiGlobal.ValueListItemsManager, _table);
			SetLayoutContent(layoutContent, false);
		}

		private void SetupDataGrid(ValueListItemsManager valueListItemsManager, ITable table)
		{
			XamDataGrid dataGrid = ListDataGrid;
			using (table.Db.BeginAccessLock())
			{
				// 古いViewTableのイベントを解除する
				if (_viewTable != null)
					_viewTable.RecordCheckChanged -= ViewTableRecordCheckChanged;

				var schemaSetting = new SchemaSetting(table.Schema, true);

				_viewTable = new ViewTable(_uiGlobal, table, schemaSetting, dataGrid, false, null, _dataGridRefresher, null, false, null);

				// Columns come from the field manager, and SetLayout adjusts each created layout.
				_fieldManager.SetColumns(dataGrid.FieldLayouts, _viewTable, SetLayout);

				// VewTableを管理させる
				_viewTable.RecordCheckChanged += ViewTableRecordCheckChanged;

				// Assigned last, after columns and the check handler are in place.
				dataGrid.DataSource = _viewTable;
			}
		}

		private void SetLayout(FieldLayout layout, bool isRoot)
		{
			if (isRoot)
			{
				// On the root layout, the first field gets the EmptyRecordStyle cell style.
				if (layout.Fields.Count > 0)
					layout.Fields[0].Settings.CellValuePresenterStyle = (Style)ListDataGrid.Resources["EmptyRecordStyle"];
			}
			else
			{
				// Child layouts never show record selectors.
				layout.Settings.RecordSelectorLocation = RecordSelectorLocation.None;
			}
		}

		/// <summary>
		/// 開く
		/// </summary>
		/// <param name="uiElement">table内容</param>
		/// <param name="recordIds">選択済みレコードID</param>
		/// <param name="isMultiValue">複数値項目かどうか</param>
		/// <param name="addEmptyRecord">空レコード情報を差し込むどうか</param>
		public async Task ShowPopup(UIElement uiElement, RecordId[] recordIds, bool isMultiValue, bool addEmptyRecord)
		{
			// A call made while a show is still running is ignored.
			if (_showPopupBlock.IsRunning)
				return;

			using (_showPopupBlock.Guard())
			{
				await ShowPopupInternal(uiElement, recordIds, isMultiValue, addEmptyRecord);
			}

			// Focus is set at Loaded priority, after the layout pass; it goes to the filter pane
			// if that is visible, otherwise to the grid.
			await this.Dispatcher.BeginInvoke((Action)SetFocus, DispatcherPriority.Loaded);
		}

		private async Task ShowPopupInternal(UIElement uiElement, RecordId[] recordIds, bool isMultiValue, bool addEmptyRecord)
		{
			// Applies the change that was deferred while hidden, so the list is current before
			// showing.
			if (_pendingChangeInfo != null)
				await UpdateUiReal(_pendingChangeInfo);

			// 対象グリッドのズームに合わせる
			var zoom = ControlUtility.GetDescendantFromType<DataGridZoomBox>(ControlUtility.GetAncestorFromType<XamDataGrid>(uiElement, false), false)?.Zoom ?? 100;
			_zoomBox.SetZoom(zoom);

			_isMultiValue = isMultiValue;

			// The record selector area is shown above cells only in multi-value mode.
			ListDataGrid.FieldLayoutSettings.RecordSelectorLocation = _isMultiValue ? RecordSelectorLocation.AboveCellArea : RecordSelectorLocation.None;

			// Both steps run while the window is still hidden, so the selection changes raise no
			// SelectedRecordsChanged.
			SetEmptyRecord(_viewTable, addEmptyRecord);
			SelectRecords(ListDataGrid, _viewTable, recordIds);

			// Set before SetWindowLocation, which returns while the target is null.
			TargetElement = uiElement;

			// ウィンドウ表示位置を調整する
			_locationMode = LocationMode.Initializing;
			SetWindowLocation();

			Visibility = Visibility.Visible;
		}

		private void SetFocus()
		{
			if (FilterPane.IsVisible)
				FilterPane.SetKeyboardFocus();
			else
				Keyboard.Focus(ListDataGrid);
		}

		private static void SetEmptyRecord([NotNull] ViewTable viewTable, bool addEmptyRecord)
		{
			// The blank record is found by RecordId.Empty, so it is added at most once; RefreshAll
			// runs only when the table changed.
			if (addEmptyRecord)
			{
				if (viewTable.GetViewRootRecord(RecordId.Empty) == null)
				{
					viewTable.Add(new ViewRootRecord());
					viewTable.RefreshAll();
				}
			}
			else
			{
				ViewRootRecord viewRootRecord = viewTable.GetViewRootRecord(RecordId.Empty);
				if (viewRootRecord != null)
				{
					viewTable.Remove(viewRootRecord);
					viewTable.RefreshAll();
				}
			}
		}

		private void SelectRecords(XamDataGrid dataGrid, ViewTable viewTable, RecordId[] recordIds)
		{
			// In multi-value mode, check changes are grouped in a RecordChecked scope; otherwise
			// null is passed, and SelectRecordsInternal only uses it in its multi-value branch.
			using (RecordChecked recordChecked = _isMultiValue ? viewTable.BeginRecordChecked() : null)
			{
				// ReSharper disable once PossibleNullReferenceException
				// ReSharper disable once ExpressionIsAlwaysNull
				SelectRecordsInternal(dataGrid, viewTable, recordIds, recordChecked);
			}
		}

		private void SelectRecordsInternal(XamDataGrid dataGrid, ViewTable viewTable, RecordId[] recordIds, RecordChecked recordChecked)
		{
			// Selection and the active record are cleared first, so null ids leave nothing
			// selected, as HidePopup relies on.
			dataGrid.SelectedItems.Records.Clear();
			dataGrid.ActiveRecord = null;

			if (recordIds == null)
				return;

			Action onLoaded = null;

			foreach (var recordId in recordIds)
			{
				ViewRootRecord viewRootRecord = viewTable.GetViewRootRecord(recordId);

				if (_isMultiValue)
				{
					recordChecked.Set(viewRootRecord, true);
					if (onLoaded == null)
					{
						var dataRecord = dataGrid.GetRecordFromDataItem(viewRootRecord, false);
						if (dataRecord != null)
							onLoaded = () => { dataGrid.BringRecordIntoView(dataRecord); };
					}
				}
				else
				{
					// The empty id is skipped, so the blank record is never selected in
					// single-value mode.
					if (! recordId.IsEmpty)
					{
						var dataRecord = dataGrid.GetRecordFromDataItem(viewRootRecord, false);
						if (dataRecord != null)
						{
							dataRecord.IsSelected = true;
							dataRecord.IsActive = true;
							if (onLoaded == null)
								onLoaded = () => { dataGrid.BringRecordIntoView(dataRecord); };
						}
					}
				}
			}

			// Scrolls to the first record found now, and again through the dispatcher after
			// pending work.
			if (onLoaded != null)
			{
				onLoaded();
				Dispatcher.BeginInvoke(onLoaded);
			}
		}

		/// <summary>
		/// 閉じる
		/// </summary>
		public void HidePopup()
		{
			// Hiding first keeps the selection reset from raising SelectedRecordsChanged; clearing
			// the target stops a waiting SetWindowLocation.
			Action action = () =>
							{
								Visibility = Visibility.Hidden;
								TargetElement = null;

								Ended(this, EventArgs.Empty);

								SelectRecords(ListDataGrid, _viewTable, null);
								_manager.PopWindow(this);
							};

			// キューに入れる
			Dispatcher.BeginInvoke(action);
		}

		private void FilterConditionChanged(object sender, FilterEventArgs e)
		{
			// 条件にヒットするレコードのみリストに表示
			TopFixedLocationMode();

			FilterConditionGroup conditionGroup = FilterPane.GetConditionGroup(FilterButton.IsChecked.GetValueOrDefault());
			SetFilter(conditionGroup, e.IsAsyncFilter);
		}

		private async void SetFilter([CanBeNull] FilterConditionGroup conditionGroup, bool async)
		{
			// The same group object changes nothing.
			if (_conditionGroup == conditionGroup)
				return;

			_conditionGroup = conditionGroup;

			// The running call's loop picks up the stored group, so this call returns.
			if (_setFilterBlock.IsRunning)
				return;

			using (_setFilterBlock.Guard())
			using (Db.BeginAccessLock())
			{
				await UpdateViewRecords(_lastAgeOnUpdateRecords, async);
			}
		}

		private async Task UpdateViewRecords(long lastAge, bool async = true)
		{
			IList<RecordId> filteredRecordIds;
			// Each pass snapshots the table and condition and filters, on the thread pool when
			// async is true. It quits if the table was replaced or the window deleted, and it
			// filters again if the condition changed meanwhile. Example: the user switches from A
			// to B during A's filtering; A's result is dropped, and the loop filters B.
			while (true)
			{
				ViewTable viewTable = _viewTable;
				if (viewTable == null)
					return;

				FilterConditionGroup conditionGroup = _conditionGroup;

				filteredRecordIds = async ? await GetFilteredRecordIdsAsync(conditionGroup) : GetFilteredRecordIds(conditionGroup);

				if (viewTable != _viewTable || ! IsAlive)
					return;

				if (conditionGroup == _conditionGroup)
					break;
			}
			_viewTable.UpdateRecords(filteredRecordIds, lastAge, ListDataGrid);
			// Remembered so that later filter changes reuse this age.
			_lastAgeOnUpdateRecords = lastAge;
		}

		private IList<RecordId> GetFilteredRecordIds(FilterConditionGroup conditionGroup)
		{
			// Takes its own access lock, because it may run on a thread pool thread.
			using (Db.BeginAccessLock())
				return _table.FilterRecords(conditionGroup, true);
		}

		private Task<IList<RecordId>> GetFilteredRecordIdsAsync(FilterConditionGroup conditionGroup) => Task.Run(() => GetFilteredRecordIds(conditionGroup));

		/// <summary>
		/// Exposes the window's IsVisible through the interface.
		/// </summary>
		bool IRecordSelectionWindow.IsVisible => IsVisible;

		#endregion
	}
}
