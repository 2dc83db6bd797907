/*
 * Lets the user add, edit, duplicate, delete, rename and reorder card layouts per table, working
 * on a private copy of the layout set until the user confirms. The constructor clones the incoming
 * content twice: one clone is kept as the baseline, and the other backs a separate
 * CardPropertyLayoutManager that every toolbar action changes. The table tree chooses which
 * table's layouts the grid lists, and each grid row asks IsChanged whether its layout version
 * differs from the main manager's. On OK the copy is checked for duplicate names, compared with
 * the baseline and, if different, committed through the main manager; closing with differences
 * asks whether to commit, discard or stay. Data-change notifications rebuild the tree and grid,
 * and close the window if the shared settings changed underneath it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataStructure;
using DataStructure.Permissions;
using DataStructure.Util;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Main.Data;
using Main.LayoutKeeping;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.DataGrid.Sort;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace Main.Card.LayoutManagement
{
	/// <summary>
	/// CardLayoutManagementWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class CardLayoutManagementWindow : Window
	{
		#region Private members

		private readonly UiGlobal _uiGlobal;
		/// <summary>
		/// Baseline snapshot taken when the window opens; the working copy is compared against it
		/// to detect edits, and it is passed to the commit as the prior state.
		/// </summary>
		private readonly CardPropertyLayoutSetContent _initialContent;
		/// <summary>
		/// Working manager over its own clone, so edits made here leave the main manager untouched
		/// until OkAction commits them.
		/// </summary>
		private readonly CardPropertyLayoutManager _propertyLayoutManager;
		private readonly TableNameViewNodeList _viewNodeList = new TableNameViewNodeList();
		private readonly CardLayoutViewTable _viewTable;
		private readonly UiLocker _uiLocker;
		/// <summary>
		/// Set by UpdateGrid and consumed by the next LayoutUpdated event, so columns are
		/// auto-sized only after the grid has laid out the new rows.
		/// </summary>
		private bool _autoFitRequest;
		/// <summary>
		/// Set by DoClose so that WindowClosing skips its unsaved-changes prompt.
		/// </summary>
		private bool _close;

		// for auto fit
		private readonly List<Field> _autoFitFieldList = new List<Field>();

		#endregion

		#region Properties

		private IDatabase Db => _uiGlobal.Db;
		private MainContainer Main => _uiGlobal.Container<MainContainer>();
		/// <summary>
		/// Holds the committed layouts; IsChanged and UpdateUi compare against it.
		/// </summary>
		private CardPropertyLayoutManager MainPropertyLayoutManager => Main.CardManagerReal.PropertyLayoutManager;
		private DbPermissionsHolder DbPermissions => Main.DbPermissions;

		#endregion

		#region Constructor

		internal CardLayoutManagementWindow(UiGlobal uiGlobal, CardPropertyLayoutSetContent content)
		{
			InitializeComponent();

			_uiGlobal = uiGlobal;
			// Two separate clones are needed: if the working manager shared the baseline object,
			// every edit would also change the baseline and change detection would always report
			// no change.
			_initialContent = content.SerializingClone();
			_propertyLayoutManager = new CardPropertyLayoutManager(Main, _initialContent.SerializingClone(), null);
			// IsChanged is handed to the view table as a callback so each row can decide whether
			// its layout differs from the committed one.
			_viewTable = new CardLayoutViewTable(_propertyLayoutManager, IsChanged);

			// Used by OkAction to block input on BaseGrid while the asynchronous commit runs.
			_uiLocker = new UiLocker(BaseGrid, null, null);

			EmptyMsgPane.IsShown = false;
			UsageHelpLink.SetAction(() => _uiGlobal.JumpWebPage("https://help.example/_card_layout/"));
			OrderHelpLink.SetContent(new OrderHelpPane());
			BoldHelpLink.SetHelp("レイアウトの内容を更新すると太字になります。\n太字のレイアウトは各PCに保存されたレイアウト(ウィンドウサイズやタブの位置など)をリセットします。");

			SetLayout(DataTree.GlobalNodeLayouts);

			DataTree.SelectionSettings.NodeSelection = Infragistics.Controls.Menus.TreeSelectionType.Single;

			ControlUtility.SetupDataGrid(DataGrid, DataGridSettingMode.Select);
			DataGrid.FieldLayoutSettings.SelectionTypeRecord = SelectionType.Single;
			DataGrid.FieldLayoutSettings.DataRecordPresenterStyle = GetRecordPresenterStyle(DataGrid);

			SetupFieldsLayout(DataGrid.FieldLayouts);

			// The helper is kept only for its OrderChanged event, which writes the grid's new row
			// order back to the working manager.
			var dummySortHelper = new SortHelper(DataGrid, true, true, false, null, false);
			dummySortHelper.OrderChanged += SortHelperOrderChanged;

			DataTree.ItemsSource = _viewNodeList;
			DataGrid.DataSource = _viewTable;

			DataTree.ActiveNodeChanged += DataTreeActiveNodeChanged;
			DataGrid.RecordActivated += DataGridRecordActivated;
			DataGrid.LayoutUpdated += DataGridLayoutUpdated;
			DataGrid.MouseDoubleClick += DataGridMouseDoubleClick;

			AddButton.Click += AddButtonClick;
			EditButton.Click += EditButtonClick;
			DuplicateButton.Click += DuplicateButtonClick;
			DeleteButton.Click += DeleteButtonClick;
			RenameButton.Click += RenameButtonClick;

			OkButton.Click += (a, b) => OkAction();
			CloseButton.Click += (a, b) => Close();

			PreviewKeyDown += WindowKeyDown;
			Closing += WindowClosing;

			// No tree node is active yet, so the buttons start disabled and the empty-state
			// message is shown.
			UpdateControls();

			_uiGlobal.RegisterDataChanged(this, UpdateUi, true, false);
		}

		#endregion

		#region private static

		private static Style GetCellAreaStyle(XamDataGrid dataGrid)
		{
			// Changes the grid's own CellAreaStyle resource to inherit from
			// NonDecorationCellAreaStyle; BasedOn becomes null if that resource is not found.
			var style = (Style)dataGrid.Resources["CellAreaStyle"];
			var style2 = dataGrid.TryFindResource("NonDecorationCellAreaStyle") as Style;
			style.BasedOn = style2;
			return style;
		}

		private static Style GetRecordPresenterStyle(XamDataGrid dataGrid)
		{
			return (Style)dataGrid.Resources["RecordPresenterStyle"];
		}

		private static void SetLayout(Infragistics.Controls.Menus.GlobalNodeLayoutCollection layouts)
		{
			// Makes the tree display each TableNameViewNode by its Name property.
			layouts.Add(new Infragistics.Controls.Menus.NodeLayout
			{
				Key = "TableNameViewNode",
				DisplayMemberPath = "Name",
				TargetTypeName = "TableNameViewNode",
			});
		}

		#endregion

		#region Private methods

		[SuppressMessage("Style", "IDE0053:式形式のメンバーの本体を代入する", Justification = "<保留中>")]
		private void SetupFieldsLayout(FieldLayoutCollection fieldLayouts)
		{
			var layout = new FieldLayout();

			var fields = layout.Fields;

			// Only the Name column is registered for auto-fit; Memo keeps its width.
			fields.Add(CreateField(nameof(CardLayoutViewRecord.Name), true));
			fields.Add(CreateField(nameof(CardLayoutViewRecord.Memo), false));

			fieldLayouts.Add(layout);
		}

		private Field CreateField(string name, bool shouldAutoFit = false)
		{
			var field = new Field(name);
			if (shouldAutoFit)
			{
				_autoFitFieldList.Add(field);
			}
			return field;
		}

		/// <summary>
		/// Reads the LayoutVersion for the same table and index from the working and the main
		/// manager; the null-conditionals turn a layout missing on either side into null. A newly
		/// added layout has a version only in the working copy, so null versus a value gives true;
		/// a layout missing from both gives null equal to null, so false.
		/// </summary>
		private bool IsChanged(CardLayoutViewRecord viewRecord)
		{
			var tableId = viewRecord.TableId;
			var layoutIndex = viewRecord.LayoutIndex;

			CardPropertyLayoutManager.CardPropertyLayoutData tmp;

			tmp = _propertyLayoutManager.GetCardPropertyLayoutData(tableId, layoutIndex);
			var newVersion = tmp?.Layout?.LayoutVersion;

			tmp = MainPropertyLayoutManager.GetCardPropertyLayoutData(tableId, layoutIndex);
			var oldVersion = tmp?.Layout?.LayoutVersion;

			return !(newVersion == oldVersion);
		}

		private void UpdateControls()
		{
			// GetActiveTableId yields TableId.Empty when no table node is active.
			var isSelected = !GetActiveTableId().IsEmpty;
			ButtonsPanel.IsEnabled = isSelected;

			var canEditRecord = isSelected && DataGrid.ActiveRecord != null;
			EditButton.IsEnabled = canEditRecord;
			DuplicateButton.IsEnabled = canEditRecord;
			DeleteButton.IsEnabled = canEditRecord;
			RenameButton.IsEnabled = canEditRecord;

			// Messages are chosen in priority order: no tables at all, then no table selected,
			// then no layouts; null hides the pane.
			var newMsg =
				(_viewNodeList.Count == 0 ? "テーブルがありません。" :
				!isSelected ? "テーブルを選択して下さい。" :
				_viewTable.Count == 0 ? "＋ボタンでレイアウトを追加して下さい。" :
				null);
			EmptyMsgPane.Message = newMsg;
			EmptyMsgPane.IsShown = newMsg != null;
		}

		private void UpdateUi(DataChangeInfo changeInfo)
		{
			string errorMsg = null;

			using (Db.BeginAccessLock())
			{
				var lastDbAge = changeInfo.LastDbAge;
				// Compares the ages recorded in the notification with the database's current ages;
				// a newer schema or table info means tables may have been added, renamed or
				// removed, so the tree and grid are rebuilt.
				if (lastDbAge < Db.GetAllSchemaAge() || lastDbAge < Db.GetTableInfoAge())
				{
					UpdateTree();
					UpdateGrid(true);
				}

				// A newer share setting whose committed content no longer matches the baseline
				// means the working copy is stale, so the window reports it and closes without the
				// unsaved-changes prompt.
				if (changeInfo.LastShareSettingAge < Db.ShareSettingAge)
				{
					// 他のユーザーによって更新された
					if (!_initialContent.SerializingCompare(MainPropertyLayoutManager.GetContent()))
					{
						errorMsg = "別のユーザーによって更新されました。最初からやり直して下さい。";
					}
				}
			}

			// The message is shown after the access lock is released, so the modal box does not
			// run while the lock is held.
			if (errorMsg != null)
			{
				ShowMessage(errorMsg);
				DoClose();
			}
		}

		private void UpdateTree()
		{
			using var lockObj = Db.BeginAccessLock();

			// Tables come from the database sorted and filtered against the current permissions.
			var tables = Db.GetTablesBySort(Main.DbPermissions);
			_viewNodeList.UpdateNodes(tables);
			// Raised explicitly so the tree rebinds to the refreshed node list.
			_viewNodeList.InvokeCollectionChanged();
		}

		/// <summary>
		/// Delete passes false so column widths stay as they are; every other caller gets auto-fit.
		/// </summary>
		private void UpdateGrid(bool autoFit = true)
		{
			var tableId = GetActiveTableId();
			_viewTable.Update(tableId);

			UpdateControls();
			_autoFitRequest = autoFit;
		}

		private void DataTreeActiveNodeChanged(object sender, Infragistics.Controls.Menus.ActiveNodeChangedEventArgs e)
		{
			UpdateGrid();
		}

		private void DataGridRecordActivated(object? sender, RecordActivatedEventArgs e)
		{
			UpdateControls();
		}

		private void DataGridLayoutUpdated(object? sender, EventArgs e)
		{
			// LayoutUpdated fires on every layout pass, so the flag is cleared first to run
			// auto-size only once per request.
			if (_autoFitRequest)
			{
				_autoFitRequest = false;

				_autoFitFieldList.ForEach(field => field.PerformAutoSize(FieldAutoSizeOptions.All, FieldAutoSizeScope.AllRecords));
			}
		}

		private TableId GetActiveTableId()
		{
			var viewNode = DataTree.ActiveDataItem as TableNameViewNode;
			return viewNode?.TableId ?? TableId.Empty;
		}

		private ITable? GetActiveTable()
		{
			using var lockObj = Db.BeginAccessLock();

			return Db.GetTable(GetActiveTableId());
		}

		private CardLayoutViewRecord? GetActiveViewRecord()
		{
			var viewRecord = DataGrid.ActiveDataItem as CardLayoutViewRecord;
			return viewRecord;
		}

		/// <summary>
		/// Brings a layout into view after validation fails. If its table is already active the
		/// record is selected directly; otherwise activating the tree node fires
		/// DataTreeActiveNodeChanged, which refills the grid, and record selection is deferred to
		/// Loaded priority so the new rows exist by then. A table not found among the top-level
		/// nodes is ignored.
		/// </summary>
		private void ActivateTableRecord(CardPropertyLayoutContentTarget target)
		{
			if (target == null)
			{
				return;
			}

			// タブ切り替え

			if (target.TableId == GetActiveTableId())
			{
				// 変更なし
				ActivateRecord(target.TableId, target.LayoutIndex);
				return;
			}

			var node = DataTree.Nodes.FirstOrDefault(n => n.Data is TableNameViewNode treeData && treeData.TableId == target.TableId);
			if (node != null)
			{
				node.IsActive = true;
				node.IsSelected = true;

				Dispatcher.BeginInvoke(new Action(() => ActivateRecord(target.TableId, target.LayoutIndex)), System.Windows.Threading.DispatcherPriority.Loaded);
			}
		}

		private void ActivateRecord(TableId tableId, int layoutIndex)
		{
			// The active table may have changed before a deferred call runs; selecting then would
			// pick a row from the wrong table.
			if (tableId != GetActiveTableId())
			{
				return;
			}

			// レコード切り替え

			DataGrid.SelectedItems.Records.Clear();

			var record =
				DataGrid.Records.FirstOrDefault(record =>
				{
					if (record is DataRecord dataRecord)
					{
						if (dataRecord.DataItem is CardLayoutViewRecord viewRecord)
						{
							return viewRecord.LayoutIndex == layoutIndex;
						}
					}
					return false;
				});

			// When no row has the index, ActiveRecord is set to null and nothing is scrolled.
			DataGrid.ActiveRecord = record;
			if (record != null)
			{
				DataGrid.BringRecordIntoView(record);
			}
		}

		/// <summary>
		/// Returns the name after the highest number used by names matching the prefix followed
		/// only by digits. Example: names with numbers 1 and 3 plus an unrelated name give max 3
		/// and a result numbered 4; an empty sequence gives 1.
		/// </summary>
		public static string GetDefaultLayoutName<T>(IEnumerable<T> arr) where T : CommonData.INamedElement
		{
			var regex = new Regex(@"^レイアウト(?<num>\d+)$", RegexOptions.Compiled);

			var max = 0;
			foreach (var obj in arr)
			{
				var match = regex.Match(obj.Name);
				if (match.Success)
				{
					var index = match.Groups["num"].Value.GetInt(false);
					max = Math.Max(max, index);
				}
			}

			return $"レイアウト{(max + 1)}";
		}

		private void SortHelperOrderChanged(object sender, EventArgs e)
		{
			var tableId = GetActiveTableId();
			if (tableId.IsEmpty)
			{
				return;
			}

			// Takes each row's LayoutIndex in the order _viewTable enumerates them and stores that
			// sequence as the table's layout order.
			var arr = _viewTable.Select(r => r.LayoutIndex).ToArray();
			_propertyLayoutManager.SetLayoutOrder(tableId, arr);
		}

		#endregion

		#region Window event handlers

		private void WindowKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				Close();
			}
		}

		#endregion

		#region Toolbar command handlers

		/// <summary>
		/// Pairs the edited content with the table it belongs to, so callers know which table to
		/// add or update.
		/// </summary>
		private class EditResult
		{
			public ITable Table { get; set; }
			public TableId TableId => Table.Id;
			public CardPropertyLayoutSharedContent SharedContent { get; set; }
		}

		/// <summary>
		/// A null layoutIndex opens the editor for a new layout. The CardWindow runs modally and
		/// reports its outcome through the bundle; null is returned for a deleted table or when the
		/// bundle's SharedContent is left unset.
		/// </summary>
		private EditResult? EditItemLayout(int? layoutIndex)
		{
			var table = GetActiveTable();
			if (table.IsDeleted)
			{
				return null;
			}

			var param = _propertyLayoutManager.GetCardPropertyLayoutParam(table.Id, layoutIndex, false);

			var dataBundle = new CardLayoutEditingBundle();
			var dialog = new CardWindow(_uiGlobal, table, RecordId.Empty, param, true, null, dataBundle)
			{
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
			};
			dialog.ShowDialog();
			var content = dataBundle.SharedContent;
			if (content == null)
			{
				return null;
			}

			var result = new EditResult
			{
				Table = table,
				SharedContent = content,
			};
			return result;
		}

		/// <summary>
		/// Layout contents are edited first and named second; leaving either dialog without a
		/// result adds nothing.
		/// </summary>
		private void AddButtonClick(object sender, RoutedEventArgs e)
		{
			var content1 = EditItemLayout(null);
			if (content1 == null)
			{
				return;
			}

			var nameWindow = new LayoutNameWindow(_uiGlobal)
			{
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				LayoutName = GetDefaultLayoutName(_viewTable),
			};
			var dialogResult = nameWindow.ShowDialog();
			if (dialogResult != true)
			{
				return;
			}

			var content2 = content1.SharedContent;
			content2.CardPropertyLayout.Name = nameWindow.LayoutName;
			content2.CardPropertyLayout.Memo = nameWindow.Memo;

			AddLayout(content1.TableId, content2);
		}

		/// <summary>
		/// The new row is looked up by content.LayoutIndex only after the grid has been refreshed,
		/// so the row already exists when ActivateRecord searches for it.
		/// </summary>
		private void AddLayout(TableId tableId, CardPropertyLayoutSharedContent content)
		{
			_propertyLayoutManager.AddCardPropertyLayout(tableId, content);
			UpdateGrid();
			ActivateRecord(tableId, content.LayoutIndex);
		}

		private void DataGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Resolves the clicked element to its data record; clicks outside a row give null and
			// are ignored.
			var record = DataGridUtility.GetDataRecord(DataGridUtility.GetDataRecordPresenter(e.OriginalSource));
			if (record?.DataItem is CardLayoutViewRecord viewRecord)
			{
				EditLayout(viewRecord);
			}
		}

		private void EditButtonClick(object sender, RoutedEventArgs e)
		{
			var viewRecord = GetActiveViewRecord();
			EditLayout(viewRecord);
		}

		private void EditLayout(CardLayoutViewRecord? viewRecord)
		{
			if (viewRecord == null)
			{
				return;
			}

			if (!CanEditCardLayout(viewRecord, "レイアウト編集"))
			{
				return;
			}

			var content1 = EditItemLayout(viewRecord.LayoutIndex);
			if (content1 == null)
			{
				return;
			}

			// The returned data refreshes the row's values, and Refresh makes the grid show them.
			var data = _propertyLayoutManager.UpdateCardPropertyLayout(content1.TableId, content1.SharedContent);
			viewRecord.Update(data);
			viewRecord.Refresh();
		}

		/// <summary>
		/// Used by edit, delete and rename; shows the not-permitted message with the given caption
		/// and returns false when edit rights are missing.
		/// </summary>
		private bool CanEditCardLayout(CardLayoutViewRecord viewRecord, string caption)
		{
			var canEdit = DbPermissions.CanUseCardLayoutFunction(CardLayoutFunctionType.Edit, viewRecord.TableId, viewRecord.LayoutIndex);
			if (!canEdit)
			{
				_uiGlobal.ShowNotPermittedMessage(caption);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Opens the editor on an existing layout but adds the result as a new layout, offering the
		/// original name with a suffix as the default.
		/// </summary>
		private void DuplicateButtonClick(object sender, RoutedEventArgs e)
		{
			var viewRecord = GetActiveViewRecord();
			if (viewRecord == null)
			{
				return;
			}

			var result1 = EditItemLayout(viewRecord.LayoutIndex);
			if (result1 == null)
			{
				return;
			}

			var nameWindow = new LayoutNameWindow(_uiGlobal)
			{
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				LayoutName = result1.SharedContent.CardPropertyLayout.Name + "の複製",
			};
			var dialogResult = nameWindow.ShowDialog();
			if (dialogResult != true)
			{
				return;
			}

			var result2 = result1.SharedContent;
			result2.CardPropertyLayout.Name = nameWindow.LayoutName;
			result2.CardPropertyLayout.Memo = nameWindow.Memo;

			AddLayout(result1.TableId, result2);
		}

		private void DeleteButtonClick(object sender, RoutedEventArgs e)
		{
			var tableId = GetActiveTableId();
			var viewRecord = GetActiveViewRecord();
			if (tableId.IsEmpty || viewRecord == null)
			{
				return;
			}

			if (!CanEditCardLayout(viewRecord, "レイアウト削除"))
			{
				return;
			}

			var msg = "「" + viewRecord.Name + "」を削除してもよろしいですか？";
			var dialogResult =
				_uiGlobal.ShowMessage(msg, "レイアウト削除", MessageBoxButton.OKCancel);
			if (dialogResult != MessageBoxResult.OK)
			{
				return;
			}

			// Only the working manager changes; the removal reaches the database on commit.
			_propertyLayoutManager.RemoveCardPropertyLayout(tableId, viewRecord.LayoutIndex);

			// 表示を更新する
			UpdateGrid(false);
		}

		private void RenameButtonClick(object sender, RoutedEventArgs e)
		{
			var tableId = GetActiveTableId();
			var viewRecord = GetActiveViewRecord();
			if (tableId.IsEmpty || viewRecord == null)
			{
				return;
			}

			if (!CanEditCardLayout(viewRecord, "名前変更"))
			{
				return;
			}

			var nameWindow = new LayoutNameWindow(_uiGlobal)
			{
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				LayoutName = viewRecord.Name,
				Memo = viewRecord.Memo,
			};
			var dialogResult = nameWindow.ShowDialog();
			if (dialogResult != true)
			{
				return;
			}

			// Name and memo are changed in place through the callback, and NotifyChanged makes the
			// row show the new values.
			_propertyLayoutManager.UpdateCardPropertyLayoutData(tableId, viewRecord.LayoutIndex, (CardPropertyLayoutManager.CardPropertyLayoutData data) =>
			{
				data.Name = nameWindow.LayoutName;
				data.Memo = nameWindow.Memo;
			});

			viewRecord.NotifyChanged();
		}

		#endregion

		#region Main actions

		/// <summary>
		/// Closing with no difference from the baseline needs no prompt. Yes cancels this close and
		/// runs OkAction later through the dispatcher, because OkAction closes the window itself
		/// and keeps it open on a validation error. No lets the close go ahead and discards the
		/// edits, and Cancel keeps the window open.
		/// </summary>
		private void WindowClosing(object sender, CancelEventArgs e)
		{
			if (_close)
			{
				return;
			}

			// 変更判定
			var content = _propertyLayoutManager.GetContent();
			if (content.SerializingCompare(_initialContent))
			{
				// 変更なし
				return;
			}

			var dialogResult = _uiGlobal.ShowMessage("内容が変更されています。変更内容を確定しますか？", "確認", MessageBoxButton.YesNoCancel);
			switch (dialogResult)
			{
				case MessageBoxResult.Yes:
					e.Cancel = true;
					Dispatcher.BeginInvoke(new Action(OkAction));
					break;

				case MessageBoxResult.No:
					break;

				case MessageBoxResult.Cancel:
				default:
					e.Cancel = true;
					break;
			}
		}

		/// <summary>
		/// Being async void, the method logs any exception in the outer catch, since no caller can
		/// observe it. A validation error shows its message, selects the offending layout and
		/// leaves the window open; unchanged content just closes.
		/// </summary>
		private async void OkAction()
		{
			try
			{

			var newContent = _propertyLayoutManager.GetContent();

			try
			{
				VerifyContent(newContent, Db);
			}
			catch (CardPropertyLayoutContentException ex)
			{
				ShowMessage(ex.Message);
				ActivateTableRecord(ex.Target);
				return;
			}

			// 変更なし判定
			if (newContent.SerializingCompare(_initialContent))
			{
				DoClose();
				return;
			}

			using var update = _uiLocker.Lock();

			// The baseline goes with the new content; an error message is shown, but the window
			// closes either way.
			var errorMessage = await MainPropertyLayoutManager.CommitCardLayoutSet(newContent, _initialContent);
			if (errorMessage != null)
			{
				ShowMessage(errorMessage);
			}
			DoClose();

			}
			catch (Exception e)
			{
				App.WriteErrorLog("CardLayoutManagementWindow error", e);
			}
		}

		private void DoClose()
		{
			_close = true;
			Close();
		}

		/// <summary>
		/// Within each table, layout names must be unique among the non-null cards; null Tables or
		/// Cards arrays are skipped. The first repeat throws with its table and the index of the
		/// repeat: names A, B, A throw at index 2. Names are compared by the default ordinal,
		/// case-sensitive string equality.
		/// </summary>
		internal static void VerifyContent(CardPropertyLayoutSetContent content, IDatabase db)
		{
			var tables = content.Tables;
			if (tables != null)
			{
				foreach (var table in tables)
				{
					var cards = table.Cards;
					if (cards != null)
					{
						var set = new HashSet<string>();
						for (var i = 0; i < cards.Length; i++)
						{
							var card = cards[i];
							if (card == null)
							{
								continue;
							}

							var name = card.Name;
							if (!set.Add(name))
							{
								var tableId = new IdCreator(db).GetTableId(table.Table);
								var target = new CardPropertyLayoutContentTarget(tableId, i);

								throw new CardPropertyLayoutContentException("名前が重複しています：" + name, target);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The caption defaults to the window's Title.
		/// </summary>
		private void ShowMessage(string msg, string? caption = null)
		{
			_uiGlobal.ShowMessage(msg, caption ?? Title, MessageBoxButton.OK);
		}

		#endregion
	}
}
