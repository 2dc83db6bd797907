/*
 * Previews a file import in a read-only, paged grid and then commits or discards it. Import queues
 * ImportInternal on the dispatcher. ImportInternal runs an Importer behind a waiting dialog,
 * copies its view records into a ViewTable bound to the grid, and keeps the importer and its error
 * messages as window state. InitResult clears that state and disposes any pending importer; it
 * runs at the start of each import, on Back and when the window closes. OK commits the held
 * importer, asking first when there are errors, and LostEditLock closes the window once the
 * importer's edit lock no longer exists in the database.
 */
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors;
using Infragistics.Windows.Editors.Events;
using Infragistics.Windows.Themes;
using Infragistics.Windows.Ribbon;
using Main.MainPanes.RecordList;
using Main.Parts;
using DataStructure;
using DataStructure.Aggregate;
using DataStructure.EditLock;
using DataStructure.Settings;
using Main.Data;
using UiSupporting;
using UiSupporting.Dialogs;
using UiSupporting.DataGrid;
using UiSupporting.Menu;
using UiSupporting.ValueList;
using UiSupporting.UiUtilities;
using UtilitiesLib;
using UtilitiesLib.Basic;
using UtilitiesLib.Collections;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.IO;
using System.Windows.Threading;

namespace Main.FileExchange.Import
{
	public partial class ImportConfirmWindow : Window
	{
		private readonly UiGlobal _uiGlobal;
		private readonly FileExchanger _fileExchanger;

		private readonly SimpleGridControlBox _controlBox;
		private readonly DataGridZoomBox _zoomBox;

		private readonly TableControlPopup _tableControlPopup;

		/// <summary>
		/// Set only after a preview succeeds and held until commit; InitResult disposes it. While
		/// it is null, OK just closes the window without committing.
		/// </summary>
		private Importer? _importer;
		private ViewTable? _viewTable;
		/// <summary>
		/// Error messages from the held importer; null until a preview succeeds.
		/// </summary>
		private string[]? _errors;
		/// <summary>
		/// Rebuilt by Setup for each preview and unhooked by ClearDataGrid.
		/// </summary>
		private RecordExpansionController? _recordExpansionController;

		private IDatabase Db => _uiGlobal.Db;
		private MainContainer Main => _uiGlobal.Container<MainContainer>();


		public ImportConfirmWindow(UiGlobal uiGlobal, FileExchanger fileExchanger)
		{
			InitializeComponent();
			_uiGlobal = uiGlobal;
			_fileExchanger = fileExchanger;
			_controlBox = new SimpleGridControlBox(DataGrid, false);
			_zoomBox = new DataGridZoomBox();

			_controlBox.FirstButtonAction = ControlBoxFirstButtonAction;
			_controlBox.LastButtonAction = ControlBoxLastButtonAction;

			ControlUtility.SetupDataGrid(DataGrid, DataGridSettingMode.Base);
			SetSetting(DataGrid.FieldSettings, DataGrid.FieldLayoutSettings);

			_tableControlPopup = new TableControlPopup(DataGrid, uiGlobal.HoverPopupKeyState,
				CreateTableHeaderContextMenu);

			DataGrid.Loaded += DataGridLoaded;
			_zoomBox.ZoomChanged += ZoomChanged;
			ErrorButton.Click += ErrorButtonClick;
			BackButton.Click += BackButtonClick;
			OkButton.Click += OkButtonClick;
			CancelButton.Click += (_, _) => Close();

			// Closing by any path, including after a commit, resets the window and disposes the
			// importer.
			Closed += (_, _) => InitResult();
		}



		private void DataGridLoaded(object sender, RoutedEventArgs e)
		{
			// Unsubscribing first keeps the control box and zoom setup to a single run, even if
			// Loaded fires again.
			DataGrid.Loaded -= DataGridLoaded;
			DataGridHelper.InitializeControlBox(DataGrid, _controlBox, _zoomBox);
			_zoomBox.DataGridLoaded(DataGrid);
		}

		private void CreateTableHeaderContextMenu(ContextMenu menu)
		{
			// The item toggles default expansion. It is enabled only when a preview exists and its
			// table has layers, and that check runs inside Db.GetUsing.
			var mi = MenuMaker.Leaf("階層を展開", () => _recordExpansionController?.SetDefaultExpanded(!_recordExpansionController.IsDefaultExpanded),
				() => _recordExpansionController != null && Db.GetUsing(_ => _viewTable?.Table.HasLayer() ?? false),
				() => _recordExpansionController?.IsDefaultExpanded ?? false);

			MenuMaker.AddItems(menu, mi);
		}

		private void ZoomChanged(object? sender, EventArgs e)
		{
			var zoom = _zoomBox.Zoom;
			_tableControlPopup.SetZoom(zoom);
		}

		public void SetZoom(int zoom)
		{
			_zoomBox.SetZoom(zoom);
		}

		private void SetSetting(FieldSettings fieldSettings, FieldLayoutSettings fieldLayoutSettings)
		{
			fieldSettings.CellClickAction = CellClickAction.EnterEditModeIfAllowed;
			fieldSettings.LabelClickAction = LabelClickAction.Nothing;

			// Record selectors are hidden for every layout here; SetLayout turns them back on for
			// the root layout only.
			fieldLayoutSettings.RecordSelectorLocation = RecordSelectorLocation.None;
			fieldLayoutSettings.RecordSelectorStyle = (Style)DataGrid.Resources["RecordSelectorStyle"];
			fieldLayoutSettings.DataRecordCellAreaStyle = GetCellAreaStyle(DataGrid);

			fieldLayoutSettings.SelectionTypeRecord = SelectionType.None;
			fieldLayoutSettings.FixedFieldUIType = FixedFieldUIType.None;
		}

		/// <summary>
		/// Changes BasedOn on the grid's own resource style and returns that same instance, so each
		/// call points the resource at the base style again.
		/// </summary>
		private static Style GetCellAreaStyle(XamDataGrid dataGrid)
		{
			var resourceStyle = (Style)dataGrid.Resources["CellAreaStyle"];
			var baseStyle = dataGrid.TryFindResource("NonDecorationCellAreaStyle") as Style;
			resourceStyle.BasedOn = baseStyle;
			return resourceStyle;
		}

		private void ControlBoxFirstButtonAction()
		{
			if (_viewTable == null)
				return;

			// Going to page 0 first lets the grid's first-record command reach the first record
			// overall, not just the first on the current page.
			_viewTable.SetCurrentPage(0);
			DataPresenterCommands.RecordFirstOverall.Execute(null, DataGrid);
		}

		private void ControlBoxLastButtonAction()
		{
			if (_viewTable == null)
				return;

			var page = _viewTable.TablePage.GetMaxPage();
			_viewTable.SetCurrentPage(page);
			DataPresenterCommands.RecordLastOverall.Execute(null, DataGrid);
		}

		public void Import(ImportSettingModel importSetting)
		{
			// Runs at Loaded priority, after pending loading work, so the window exists before the
			// waiting dialog opens over it.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				ImportInternal(importSetting);
				Activate();
			}), DispatcherPriority.Loaded);
		}

		private void ImportInternal(ImportSettingModel importSetting)
		{
			// Disposes any earlier importer and fills the table and file boxes before the new run.
			InitResult(importSetting);
			var importer = new Importer(_uiGlobal, Db);

			var msg = WaitingDialog.OpenWithTask(() => importer.Import(importSetting), this);
			// A non-null message means the import failed. The grid stays empty and _importer stays
			// null, so OK will only close.
			if (msg != null)
			{
				ClearDataGrid(DataGrid);
				_uiGlobal.ShowMessage(msg, "エラー", MessageBoxButton.OK);
				return;
			}

			// The table lookup and the ViewTable build happen under the database access lock.
			using (Db.BeginAccessLock())
			{
				var table = Db.GetTable(importSetting.GetTableId());
				var schema = new SchemaSetting(table.Schema, true);
				var viewTable = new ViewTable(_uiGlobal, table, schema, DataGrid, false, null, null, null, true);
				foreach (var record in importer.GetViewRecords())
					viewTable.Add(record);

				Setup(DataGrid, _uiGlobal.ValueListItemsManager, viewTable);
			}
			// The result is stored only after the grid is fully set up.
			SetResult(importer);
		}

		private void InitResult(ImportSettingModel? setting = null)
		{
			_importer?.Dispose();
			_importer = null;
			_viewTable = null;
			_errors = null;
			ErrorButton.IsEnabled = false;
			// OK starts enabled, even with no preview; OkButtonClick handles a null importer by
			// closing.
			OkButton.IsEnabled = true;

			if (setting == null)
			{
				TableTextBox.Text = "";
				FileTextBox.Text = "";
			}
			else
			{
				using (Db.BeginAccessLock())
				{
					TableTextBox.Text = Db.GetTable(setting.GetTableId()).Name;
					FileTextBox.Text = setting.Path;
				}
			}

			// Reinitialized on every reset and hidden while no preview is shown.
			PageControlPane.Initialize(_uiGlobal, DataGrid, OpenRecordCountSettingWindow);
			PageControlPane.Visibility = Visibility.Collapsed;
			ClearDataGrid(DataGrid);
		}

		private void OpenRecordCountSettingWindow()
		{
			if (_viewTable == null)
				return;

			var page = _viewTable.GetTablePage();
			var w = new RecordCountSettingWindow(_uiGlobal, _viewTable.Table, page)
			{
				Owner = this.FindWindow(),
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				DescriptionText = "この画面で1ページ当たりのレコード数を設定します。"
			};

			w.AllCheckBox.Visibility = Visibility.Collapsed;

			// The count is applied only when the dialog returns true.
			if (!w.ShowDialog().GetValueOrDefault())
				return;

			var count = w.RecordsInPage;
			_viewTable.SetRecordsInPage(count);
		}

		private void SetResult(Importer importer)
		{
			_importer = importer;
			_errors = importer.GetErrorMessages();
			// The error button is enabled only when there is at least one message.
			ErrorButton.IsEnabled = _errors.Length != 0;
		}

		private void ClearDataGrid(XamDataGrid dataGrid)
		{
			dataGrid.DataSource = null;
			// NaN returns the selector size to the grid's default before the layouts are cleared.
			dataGrid.FieldLayoutSettings.RecordSelectorExtent = double.NaN;
			// Clearing the layouts makes the next table's columns start fresh.
			dataGrid.FieldLayouts.Clear();
			_controlBox.ClearCountText();

			if (_recordExpansionController != null)
			{
				_recordExpansionController.UnSetup();
				_recordExpansionController = null;
			}
		}

		private void Setup(XamDataGrid dataGrid, ValueListItemsManager valueListItemsManager, ViewTable viewTable)
		{
			// Clears the previous grid and controller before a new table is bound.
			ClearDataGrid(dataGrid);

			// Makes the preview read-only.
			viewTable.GetTablePage().IsEditable = false;
			// Records per page come from the saved layout for this table id.
			PageControlPane.Setup(viewTable, Main.LayoutKeeper.GetRecordsPerPage(viewTable.Table.Id));

			IGlobalSetting mgs = Main.GlobalSettingManager.GetAllFieldVisibleSetting();
			var dataGridFieldManager = new DataGridFieldManager(valueListItemsManager, null, mgs);
			dataGridFieldManager.SetColumns(dataGrid.FieldLayouts, viewTable, SetLayout);
			dataGrid.DataSource = viewTable;
			PageControlPane.UpdateUi();

			var layoutInfo = Main.TableLayoutManager.GetLayoutContent(viewTable.Table.Id, -1, false);
			// Expansion is off by default unless the saved layout says otherwise; it is also off
			// when no layout is found.
			bool isRecordDefaultExpanded = layoutInfo?.IsDefaultExpanded == true;
			var recordExpansionController = new RecordExpansionController(viewTable.Table, isRecordDefaultExpanded);
			recordExpansionController.Setup(DataGrid);
			recordExpansionController.UpdateExpansion();
			// Expansion is reapplied whenever the records change. The handler captures this
			// controller instance.
			viewTable.RecordCollectionChanged += (_, _) => recordExpansionController.UpdateExpansion();
			_recordExpansionController = recordExpansionController;

			_controlBox.SetCountText(viewTable.GetAliveCount(true).ToCommaString() + " レコード");
			_viewTable = viewTable;
		}

		private void SetLayout(FieldLayout layout, bool isRoot)
		{
			if (isRoot)
				layout.Settings.RecordSelectorLocation = RecordSelectorLocation.AboveCellArea;
		}

		private void ErrorButtonClick(object sender, RoutedEventArgs e)
		{
			// _errors is set whenever this button is enabled, because only SetResult enables it.
			var errorWindow = new ImportErrorWindow(_errors!)
			{
				Owner = this,
			};
			errorWindow.ShowDialog();
		}

		private void BackButtonClick(object sender, RoutedEventArgs e)
		{
			// Drops the preview and importer before returning to the settings screen.
			InitResult();
			_fileExchanger.ShowImportSetting();
		}

		private void OkButtonClick(object sender, RoutedEventArgs e)
		{
			// Asks for confirmation only when errors exist; any answer but Yes leaves everything
			// as it was.
			if (_errors != null && _errors.Length != 0 && _uiGlobal.ShowMessage("解析エラーがありますが、このまま確定しますか？", null, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
				return;

			// Disabling OK stops a second commit while one is running.
			OkButton.IsEnabled = false;
			if (_importer != null)
			{
				var importer = _importer;
				// Copies the importer to a local so the async lambda holds it even if the field
				// changes.
				var errorResult = WaitingDialog.OpenWithTask(async () => await importer.CommitAsync(), this);
				if (errorResult != null)
				{
					var msg = "エラーです。入力ファイルの内容やフィールドの割り当てなどを確認して下さい。\n詳細：" + errorResult.GetMessage(_uiGlobal);
					// After a failed commit the window stays open with the importer still held.
					errorResult.ShowDialog(_uiGlobal, "インポートエラー", this, msg);
					return;
				}
			}

			// Closing raises Closed, which disposes the importer through InitResult.
			Close();
		}

		public void LostEditLock()
		{
			if (_importer == null)
				return;

			var lockNo = _importer.EditLockNo;
			// An empty lock number means the importer holds no lock, so there is nothing to check.
			if (lockNo.IsEmpty)
				return;

			if (!Db.EditLockExists(lockNo))
			{
				// The lock is cleared on the importer before Close disposes it.
				_importer.ClearLock();
				Close();
			}
		}
	}
}
