/*
 * Attaches editing, popup, menu and record-handling behavior to one XamDataGrid that shows an
 * ITable, with the database reached through the shared UiGlobal. The constructor builds helper
 * objects for field widths, field mapping, sorting, hover popups and optional record ordering,
 * then hooks grid events so that loading, mouse moves, key presses and cell edits are routed
 * through the handlers below. Cell editing runs in two layers: StartCellEdit picks a path by the
 * field's data type (multi-value, long text or date), and EndCellEdit closes the matching dialog
 * before ending the grid's edit mode. The open-mark popup and the _openMode field move together,
 * so a click on the mark opens the editor chosen when editing began, and EditorClosed writes the
 * dialog result back into the cell. Static helpers cover field-visibility, fixing and aggregate
 * menus, number and date validation at edit end, and mapping grid records to view records.
 */
using CommonData;
using DataStructure;
using DataStructure.Aggregate;
using DataStructure.Calculation;
using DataStructure.Permissions;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Themes;
using UiSupporting.DataGrid.RecordOrdering;
using UiSupporting.DataGrid.TableLink;
using UiSupporting.Managers;
using UiSupporting.Menu;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UtilitiesLib.Basic;
using UtilitiesLib.Log;

namespace UiSupporting.DataGrid {
	/// <summary>
	/// Implements IEditOwner so the multi-value and long-text edit managers can hand results back
	/// through EditorClosed, and IHoverPopupKeyStateListener so KeyStateChanged can hide or restore
	/// the hover button while the hide key is held.
	/// </summary>
	public class DataGridHelper : IEditOwner, IHoverPopupKeyStateListener {
		private static readonly Logger Log = Logger.Get();

		public const string FieldHiddenMenuName = "フィールド非表示";

		private const bool DumpDataGridElements = false;
		/// <summary>
		/// Above this count, InvokeOpenRecords asks for confirmation before opening records as
		/// cards; for example 11 records prompt, 10 do not.
		/// </summary>
		private const int CardTargetCountLimit = 10;

		private readonly UiGlobal _uiGlobal;
		private readonly XamDataGrid _dataGrid;
		private readonly ITable _table;
		private readonly AggregateManager _aggregateManager;
		public DataGridControlBox ControlBox { get; }
		public DataGridZoomBox ZoomBox { get; }
		private TableControlPopup _tableControlPopup;
		public AggregateManager AggregateManager => _aggregateManager;

		private readonly DataGridFieldManager _fieldManager;
		public DataGridFieldManager FieldManager => _fieldManager;

		private readonly DataGridFieldWidthController _fieldWidthController;
		public DataGridFieldWidthController FieldWidthController => _fieldWidthController;

		private readonly DataGridSortManager _sortManager;
		public DataGridSortManager SortManager => _sortManager;

		private readonly RecordOrderingHelper _orderingHelper;
		public bool IsLayoutEditing { get; }


		private readonly FieldControlPopup _fieldControlPopup;
		public FieldControlPopup FieldControlPopup => _fieldControlPopup;

		private readonly RecordControlPopup _recordControlPopup;

		/// <summary>
		/// Set when the mouse leaves the grid and cleared by ShowFunctionButtonPopup; the polling
		/// loop in DataGridMouseLeave keeps running only while this stays true.
		/// </summary>
		private bool _functionButtonHiding;
		private OpenMarkPopup _openMarkPopup;
		/// <summary>
		/// Tells OpenMarkPopupClick which editor to open; ShowOpenMarkPopup sets it and
		/// HideOpenMarkPopup puts it back to None.
		/// </summary>
		private OpenMode _openMode;
		private readonly Func<Cell, EditingContext> _cellEditingFunc;
		private readonly DataGridDragger _dataGridDragger;

		public bool ShouldUpdateFieldWidthManager {
			get => _fieldWidthController.ShouldUpdateFieldWidthManager;
			set => _fieldWidthController.ShouldUpdateFieldWidthManager = value;
		}

		private readonly FunctionButtonPopup _functionButtonPopup;
		private readonly EditFunctionButtonPopup _editFunctionButtonPopup;
		/// <summary>
		/// Address column to fill from a zip code typed in the current cell; set by
		/// SetZipAddressConvert only when that address cell is empty, read by ProcessCellChange,
		/// and cleared when editing ends.
		/// </summary>
		private Field _zipConvertingAddressField;
		private readonly Action<IField, IList<object>> _makeFilterMenuAction;

		public event EventHandler<RecordsEventArgs> OpenRecords;
		public event EventHandler<AggregateEventArgs> AggregateMenuSelected;
		public event EventHandler<RecordEventArgs> RecordOrdering;
		/// <summary>
		/// Stays false until InitializeControlBox succeeds, so a later Loaded event can retry when
		/// the scroll bar template part was not there yet.
		/// </summary>
		private bool _controlBoxInitialized;

		private IDatabase Db => _uiGlobal.Db;
		private DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

		private HoverPopupKeyState PopupKeyState => _uiGlobal.HoverPopupKeyState;
		private MultiValueEditManager MultiValueEdit => _uiGlobal.MultiValueEditManager;
		private LongTextEditManager LongTextEdit => _uiGlobal.LongTextEditManager;

		// ReSharper disable once FlagArgument
		public DataGridHelper(UiGlobal uiGlobal, XamDataGrid dataGrid, ITable table, Func<Cell, EditingContext> cellEditingFunc, DataGridFieldWidthContent fieldWidthContent = null,
			IZoomValueKeeper zoomValueKeeper = null, Action<IField, IList<object>> makeFilterMenuAction = null, AggregateManager aggregateManager = null,
			// ReSharper disable once FlagArgument
			bool addControlBox = true, Func<ViewRootRecord> getViewRootRecordFunc = null, bool recordOrdering = false, Func<ICardBinder> getCardBinderFunc = null, bool isLayoutEditing = false) {
			_uiGlobal = uiGlobal;
			_dataGrid = dataGrid;
			_table = table;
			_makeFilterMenuAction = makeFilterMenuAction;
			_aggregateManager = aggregateManager;
			// The width controller is built first because DataGridFieldManager takes it as a
			// constructor argument.
			_fieldWidthController = new DataGridFieldWidthController(dataGrid, table, uiGlobal.FieldWidthManager,
				fieldWidthContent, isLayoutEditing);
			_fieldManager = new DataGridFieldManager(uiGlobal.ValueListItemsManager, getViewRootRecordFunc, null,
				_fieldWidthController);
			_cellEditingFunc = cellEditingFunc;
			// A dragger exists only when an editing function was given; its ValueInputed handler
			// refreshes the calculation toggle when the edit button popup is showing for that
			// cell.
			if (cellEditingFunc != null) {
				_dataGridDragger = new DataGridDragger(uiGlobal, dataGrid, cellEditingFunc, getViewRootRecordFunc);
				_dataGridDragger.ValueInputed += (sender, e) => {
					// The lambda reads _editFunctionButtonPopup, which is assigned further down,
					// so it only works because the event fires after construction has finished.
					if (_editFunctionButtonPopup.IsShown(e.Cell)) {
						UpdateCalculationButton(e.ViewRecord, e.DbField);
					}
				};
			}
			if (addControlBox) {
				// The control box gets the user's add permission for this table, checked once
				// here, not each time it is shown.
				var canEdit = DbPermissions.IsRecordEditable(EditPermissionType.Add, table.Id);
				ControlBox = new DataGridControlBox(dataGrid, canEdit);
			}
			ZoomBox = new DataGridZoomBox(zoomValueKeeper);
			ZoomBox.ZoomChanged += ZoomChanged;
			IsLayoutEditing = isLayoutEditing;

			// 手動オプション
			dataGrid.FieldLayoutSettings.HighlightAlternateRecords = true;
			_sortManager = new DataGridSortManager(dataGrid, _fieldManager);

			if (recordOrdering) {
				_orderingHelper = new RecordOrderingHelper(dataGrid);
				_orderingHelper.RecordOrdering += (sender, args) => RecordOrdering?.Invoke(this, args);
			}
			_fieldControlPopup = new FieldControlPopup(dataGrid, uiGlobal.HoverPopupKeyState,
				CreateFieldHeaderContextMenu, _fieldManager);
			_recordControlPopup = new RecordControlPopup(dataGrid, uiGlobal.HoverPopupKeyState, !isLayoutEditing);
			_functionButtonPopup =
				new FunctionButtonPopup(uiGlobal, dataGrid, cellEditingFunc, getCardBinderFunc);
			_editFunctionButtonPopup = new EditFunctionButtonPopup();

			// A grid that is already loaded never raises Loaded for this subscription, so setup is
			// run directly here as well as on every later Loaded.
			if (dataGrid.IsLoaded) {
				DataGridLoaded();
			}
			dataGrid.Loaded += (a, b) => DataGridLoaded();
			// On unload, any open edit dialog is closed and this helper is taken off the hover key
			// listeners; DataGridLoaded registers it again on the next load.
			dataGrid.Unloaded += (a, b) => {
				CloseEditDialog();
				PopupKeyState.UnsetPopup(this);
			};

			// Activating a cell shows its error in the status bar, and deactivating one clears it,
			// so the status line only describes the active cell.
			dataGrid.CellActivatedDirect += DataGridCellActivatedDirect;
			dataGrid.CellChanged += DataGridCellChanged;
			dataGrid.CellDeactivatingDirect += (a, b) => SetCellStatusMessage(null);

			// ディスカード対策
			dataGrid.GotKeyboardFocus += (a, b) => {
				CloseEditDialog();
			};
			// Preview handlers run before the grid's own handling, which lets copy, paste and
			// record-ordering drags take over a key or click first.
			dataGrid.PreviewKeyDown += DataGridKeyDown;
			dataGrid.PreviewMouseLeftButtonDown += DataGridMouseLeftButtonDown;
			dataGrid.PreviewMouseLeftButtonUp += DataGridMouseLeftButtonUp;
			dataGrid.MouseMove += DataGridMouseMove;
			dataGrid.MouseLeave += DataGridMouseLeave;
			dataGrid.EditModeStarted += (sender, e) => {
				_functionButtonPopup.Hide();
			};

			dataGrid.Unloaded += (sender, e) => SetCellStatusMessage(null);

			_recordControlPopup.DeleteButton.Click += RecordSelectorPopupDeleteClick;
			_recordControlPopup.OpenButton.Click += RecordSelectorPopupOpenClick;
		}

		/// <summary>
		/// Runs on every load. The open-mark popup is created once and added to the grid's parent,
		/// which is expected to be a Grid; the control box is wrapped in only after the scroll bar
		/// is found, and then the helper is registered for hover key state.
		/// </summary>
		private void DataGridLoaded() {
			if (ControlUtility.FindWindow(_dataGrid) == null && !_dataGrid.IsVisible) {
				// RemoveFromWindow対策
				return;
			}
			var parent = _dataGrid.Parent as Grid;

			// 編集ブロック（開くマーク）
			if (_openMarkPopup == null) {
				_openMarkPopup = new OpenMarkPopup();
				_openMarkPopup.SetZoom(GetZoom());
				parent.Children.Add(_openMarkPopup);
				_openMarkPopup.Click += OpenMarkPopupClick;
			}

			if (!_controlBoxInitialized) {
				// If the scroll bar part is not in the visual tree yet, this returns without
				// registering for key state; the next Loaded retries both steps.
				if (!InitializeControlBox(_dataGrid, ControlBox, ZoomBox)) {
					return;
				}
				_controlBoxInitialized = true;
				ZoomBox?.DataGridLoaded(_dataGrid);
			}

			PopupKeyState.SetPopup(this);
		}

		/// <summary>
		/// Pushes the new zoom to every popup so their size follows the grid; the table popup and
		/// open mark may not exist yet, hence the null checks.
		/// </summary>
		private void ZoomChanged(object sender, EventArgs e) {
			var zoom = GetZoom();
			_tableControlPopup?.SetZoom(zoom);
			_fieldControlPopup.SetZoom(zoom);
			_recordControlPopup.SetZoom(zoom);
			_functionButtonPopup.SetZoom(zoom);
			_editFunctionButtonPopup.SetZoom(zoom);
			_openMarkPopup?.SetZoom(zoom);
		}

		/// <summary>
		/// Without a zoom box the zoom is 100, that is, unscaled.
		/// </summary>
		private int GetZoom() => ZoomBox?.Zoom ?? 100;

		/// <summary>
		/// Replaces the grid's horizontal scroll bar with a three-column Grid that holds the left
		/// box, the scroll bar and the right box, at the same child index. Returns true when there
		/// is nothing to add, and false when the scroll bar template part cannot be found yet.
		/// </summary>
		public static bool InitializeControlBox(XamDataGrid dataGrid, UserControl leftBox, UserControl rightBox = null) {
			if (leftBox == null && rightBox == null) {
				return true;
			}
			// ReSharper disable once PossibleNullReferenceException
			var hScrollBar = (FrameworkElement)Infragistics.Windows.Utilities.GetDescendantFromName(dataGrid, "PART_HorizontalScrollBar");
			if (hScrollBar == null) {
				return false;
			}

			var gridForHScrollBar = (Grid)Infragistics.Windows.Utilities.GetParent(hScrollBar);
			var childIndex = gridForHScrollBar.Children.IndexOf(hScrollBar);
			// The scroll bar must leave its old parent before AddControlBox can add it as a child
			// of the new Grid.
			gridForHScrollBar.Children.RemoveAt(childIndex);

			// Gridで幅0.0を防ぐのに作成したGridは消さない
			var controlBox = AddControlBox(hScrollBar, leftBox, rightBox);

			gridForHScrollBar.Children.Insert(childIndex, controlBox);
			return true;
		}

		/// <summary>
		/// Columns 0 and 2 are sized to their content and column 1 takes the remaining space, so
		/// the scroll bar shrinks to make room for the boxes. The wrapper sits in row 1 of the
		/// parent and spans two columns when a right box is present.
		/// </summary>
		private static UIElement AddControlBox(UIElement original, UserControl leftBox, UserControl rightBox) {
			// Gridで幅0.0を防ぐ
			var grid = new Grid {
				Background = Brushes.AliceBlue,
			};
			grid.ColumnDefinitions.Add(new ColumnDefinition {
				Width = new GridLength(0.0, GridUnitType.Auto),
			});
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			grid.ColumnDefinitions.Add(new ColumnDefinition {
				Width = new GridLength(0.0, GridUnitType.Auto),
			});

			if (leftBox != null) {
				leftBox.SetValue(Grid.ColumnProperty, 0);
				grid.Children.Add(leftBox);
			}
			
			original.SetValue(Grid.ColumnProperty, 1);
			original.SetValue(Grid.RowProperty, 0);
			grid.Children.Add(original);

			if (rightBox != null) {
				rightBox.SetValue(Grid.ColumnProperty, 2);
				grid.Children.Add(rightBox);
				grid.SetValue(Grid.ColumnSpanProperty, 2);
			}

			grid.SetValue(Grid.RowProperty, 1);
			return grid;
		}

		/// <summary>
		/// Looks up the active cell's stored error; if there is one, the status message gets a
		/// click action that opens the field's table definition, or tells the user the table was
		/// deleted.
		/// </summary>
		private void DataGridCellActivatedDirect(object sender, CellActivatedEventArgs e) {
			var errorMessage = GetCellErrorMessage(e.Cell, out var table, out var field);
			if (errorMessage == null) {
				SetCellStatusMessage(null);
				return;
			}
			var message = "セルエラー: " + errorMessage + " (クリックでテーブル定義を開く)";
			Action action = () => {
				if (table.IsDeleted) {
					_uiGlobal.ShowMessage("定義元のテーブルは削除されています。");
					return;
				}
				_uiGlobal.OpenFieldDefinition(table.Id, field.Id);
			};
			SetCellStatusMessage(message, action);
		}

		private void SetCellStatusMessage(string msg, Action action = null) =>
			_uiGlobal.SetStatusMessage(StatusMessageType.CellInfo, msg, action, true);

		/// <summary>
		/// Returns null, with both out values left null, when the row is not a data row or the
		/// column has no database field. The table and the message are read under the database
		/// access lock.
		/// </summary>
		private string GetCellErrorMessage(Cell cell, out ITable table, out IField dbField) {
			table = null;
			dbField = null;
			var viewRecord = GetViewRecord(cell.Record);
			if (viewRecord == null) {
				return null;
			}
			dbField = DataGridFieldManager.GetDbField(cell.Field, true);
			if (dbField == null) {
				return null;
			}
			using (Db.BeginAccessLock()) {
				table = dbField.GetTable();
				return viewRecord.Record.GetCellErrorMessage(dbField);
			}
		}

		/// <summary>
		/// Ignored during a discard. When the user changes a cell whose field is filled by
		/// calculation, auto-input is switched off for that record and field, and the toggle button
		/// is unchecked to match.
		/// </summary>
		private void DataGridCellChanged(object sender, CellChangedEventArgs e) {
			if (DataGridUtility.IsDiscardRunning(_dataGrid)) {
				return;
			}
			var cell = e.Cell;
			var dbField = DataGridFieldManager.GetDbField(cell.Field, true);
			if (dbField.IsCalculationAutoInput()) {
				var viewRecord = GetViewRecord(cell.Record);
				if (viewRecord != null) {
					viewRecord.SetCalculationAutoInputMode(dbField.Id, false);
					_editFunctionButtonPopup.CalculationButton.IsChecked = false;
				}
			}
		}

		/// <summary>
		/// Only a plain Ctrl+C or Ctrl+V is taken; with any extra modifier the key goes on to the
		/// grid. The key is marked handled only when the helper says it did the work.
		/// </summary>
		private void DataGridKeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.C && e.KeyboardDevice.Modifiers == ModifierKeys.Control) {
				if (CopyCellValue(_dataGrid)) {
					e.SetHandled();
				}
			} else if (e.Key == Key.V && e.KeyboardDevice.Modifiers == ModifierKeys.Control) {
				if (PasteCellValue(_dataGrid)) {
					e.SetHandled();
				}
			}
		}

		/// <summary>
		/// Acts only on a cell in edit mode in a table-link column, where it puts the link value on
		/// the clipboard keyed by the linked table id. It returns true for any table-link cell,
		/// even when the editor holds no link value, so the grid's own copy never runs there.
		/// </summary>
		private static bool CopyCellValue(XamDataGrid dataGrid) {
			var cell = dataGrid.ActiveCell;
			if (cell == null) {
				return false;
			}
			if (!cell.IsInEditMode) {
				return false;
			}

			var dbField = DataGridFieldManager.GetDbField(cell.Field, true);

			// テーブルリンクの無条件コピー
			if (dbField != null && dbField.DataType == DataType.TableLink) {
				var presenter = CellValuePresenter.FromCell(cell);
				if (presenter != null) {
					if (presenter.Editor.Value is TableLinkFieldValue tableLinkFieldValue) {
						Clipboard.SetDataObject(tableLinkFieldValue.GetDataObject(dbField.LinkInfo.LinkTableId));
					}
				}

				// セル値コピーは元々無視するが、無条件OK。
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns false to leave ordinary paste to the grid. It returns true, swallowing the key,
		/// for a read-only field and for every table-link cell, so a read-only cell is not changed
		/// by paste.
		/// </summary>
		private bool PasteCellValue(XamDataGrid dataGrid) {
			var cell = dataGrid.ActiveCell;
			if (cell == null) {
				return false;
			}
			if (!cell.IsInEditMode) {
				return false;
			}

			var dbField = DataGridFieldManager.GetDbField(cell.Field, true);
			if (dbField == null) {
				return false;
			}

			// With no view record behind the active item the row counts as new, and that choice
			// changes which read-only rule IsReadOnly applies.
			var isNewRecord = (dataGrid.ActiveDataItem as IViewRecord)?.ViewRoot.IsNewRecord ?? true;
			if (dbField.IsReadOnly(isNewRecord, _uiGlobal.DbPermissions)) {
				return true;
			}

			// テーブルリンクの無条件ペースト
			if (dbField.DataType == DataType.TableLink) {
				var presenter = CellValuePresenter.FromCell(cell);
				if (presenter != null) {
					var columnInfoToTable =
						cell.Field.Converter as TableLinkFieldConverter;
					try {
						using (dbField.GetDatabase().BeginAccessLock()) {
							var linkTable = dbField.GetLinkTable();
							if (linkTable == null) {
								return true;
							}
							// The clipboard data is turned into a link value for the linked table;
							// null means nothing usable was found, and the paste is swallowed
							// without change.
							var value = TableLinkFieldValue.GetValue(Clipboard.GetDataObject(), linkTable, columnInfoToTable, dbField.IsMultiValue);
							if (value == null) {
								return true;
							}
							var editor = presenter.Editor;
							// The value is committed with EndEditMode and then edit mode starts
							// again, so the pasted link is written into the record while the cell
							// stays editable.
							editor.Value = value;
							editor.EndEditMode(true, false);
							editor.StartEditMode();
						}
					} catch (CopyAndPasteException ex) {
						_uiGlobal.ShowMessage(ex.Message, "レコードのペースト");
					}
				}

				// セル値ペーストは元々無視するが、無条件OK。
				return true;
			}

			return false;
		}

		void DataGridMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			// The ordering helper may claim the press, for example to begin a drag, and then the
			// grid does not see it.
			if (_orderingHelper?.DataGridMouseDown(e.OriginalSource) == true) {
				e.Handled = true;
			}
		}

		private void DumpDependencyObject(object originalSource) {
			Trace.WriteLine("--- DependencyObject in XamDataGrid ---");
			if (originalSource is DependencyObject d) {
				while (d != null) {
					var info = d is UIElement u ? $", ({u.TranslatePoint(new Point(), _dataGrid).X}, {u.TranslatePoint(new Point(), _dataGrid).Y}) w:{u.RenderSize.Width} h:{u.RenderSize.Height}" : "";
					Trace.WriteLine($"> {d.GetType().Name}{info}");
					if (d == _dataGrid) {
						break;
					}
					d = Infragistics.Windows.Utilities.GetParent(d);
				}

			} else {
				Trace.WriteLine($"OriginalSource: {originalSource}");
			}
		}

		void DataGridMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			_orderingHelper?.DataGridMouseUp();
		}

		void DataGridMouseMove(object sender, MouseEventArgs e) {
			_orderingHelper?.DataGridMouseMove(e.OriginalSource);
			ShowMouseHoverUi();
		}

		/// <summary>
		/// Both the function button and the tooltip are based on the cell presenter currently under
		/// the mouse, which can be null.
		/// </summary>
		private void ShowMouseHoverUi() {
			var cellValuePresenter = GetMouseOverCellValuePresenter(_dataGrid);
			ShowFunctionButtonPopup(cellValuePresenter);
			ShowTooLongTextToolTip(cellValuePresenter);
		}

		/// <summary>
		/// Holding the hide key hides the function button; letting go shows it again for whatever
		/// cell is under the mouse now.
		/// </summary>
		public void KeyStateChanged(bool isHideKeyOn) {
			if (isHideKeyOn) {
				_functionButtonPopup.Hide();
			} else {
				ShowMouseHoverUi();
			}
		}

		/// <summary>
		/// Resets the leave-polling flag first, then works through checks where any failure hides
		/// the button. Hovering the cell the button already targets does nothing, so it is not
		/// rebuilt on every mouse move.
		/// </summary>
		private void ShowFunctionButtonPopup(CellValuePresenter cellValuePresenter) {
			if (IsLayoutEditing) {
				return;
			}
			_functionButtonHiding = false;
			if (cellValuePresenter == null) {
				return;
			}
			if (PopupKeyState.IsHideKeyOn) {
				return;
			}
			if (!cellValuePresenter.IsVisible) {
				// 幅0は表示の巨大化の原因になるため除外
				_functionButtonPopup.Hide();
				return;
			}
			if (cellValuePresenter.IsInEditMode) {
				_functionButtonPopup.Hide();
				return;
			}
			// Compared by reference: the button is rebuilt only when the mouse moves to a
			// different cell presenter.
			if (_functionButtonPopup.TargetElement == cellValuePresenter) {
				return;
			}
			var viewRecord = GetViewRecord(cellValuePresenter.Record);
			if (viewRecord == null) {
				_functionButtonPopup.Hide();
				return;
			}

			var dbField = GetFunctionButtonField(cellValuePresenter, viewRecord);
			if (dbField == null) {
				_functionButtonPopup.Hide();
				return;
			}
			if (!DataGridUtility.IsCellRightEdgeShown(cellValuePresenter)) {
				// 右端が描画下限より下
				_functionButtonPopup.Hide();
				return;
			}
			// The cell is taken from the record by field index so the popup receives the Cell
			// object and not just its presenter.
			var cell = cellValuePresenter.Record.Cells[cellValuePresenter.Field.Index];
			_functionButtonPopup.Show(cellValuePresenter, cell, viewRecord, cellValuePresenter.Field.Index, dbField);
		}

		/// <summary>
		/// The full text becomes the tooltip when it has a line break or does not fit the editor;
		/// otherwise the tooltip is cleared. Non-text editors and empty text always clear it.
		/// </summary>
		public static void ShowTooLongTextToolTip(CellValuePresenter cellValuePresenter) {
			if (cellValuePresenter == null) {
				return;
			}
			var editor = cellValuePresenter.Editor as TextEditorBase;
			var text = editor?.DisplayText;
			if (string.IsNullOrEmpty(text)) {
				cellValuePresenter.ToolTip = null;
				return;
			}
			var isMultiLine = text.Contains("\n");
			cellValuePresenter.ToolTip = isMultiLine || ControlUtility.IsTextTooLong(editor, text) ? text : null;
		}

		/// <summary>
		/// Walks up from the element under the mouse to the nearest cell presenter, and discards it
		/// when it belongs to another data presenter, such as one nested inside this grid.
		/// </summary>
		public static CellValuePresenter GetMouseOverCellValuePresenter(XamDataGrid dataGrid) {
			var cvp = ControlUtility.GetAncestorFromType<CellValuePresenter>(Mouse.DirectlyOver as DependencyObject, false);
			if (cvp?.DataPresenter != dataGrid) {
				return null;
			}
			return cvp;
		}

		/// <summary>
		/// A field qualifies when it defines a function button, or when the card open or card edit
		/// button is allowed for this record with the current permissions.
		/// </summary>
		private IField GetFunctionButtonField(CellValuePresenter cellValuePresenter,
			IViewRecord viewRecord) {
			var dbField = GetDbField(cellValuePresenter.Field);
			if (dbField.FunctionButton != FunctionButtonType.None || FunctionButtonPopup.CanUseCardOpenButton(dbField, viewRecord, DbPermissions) || FunctionButtonPopup.CanUseCardEditButton(dbField, viewRecord, DbPermissions)) {
				return dbField;
			}
			return null;
		}

		/// <summary>
		/// Leaving the grid's bounds may just mean entering a popup, so the handler checks the
		/// mouse position every 100 ms and hides the button only once a hit test finds nothing
		/// under it. Hovering a cell again clears the flag and stops the loop.
		/// </summary>
		private async void DataGridMouseLeave(object sender, MouseEventArgs e) {
			_functionButtonHiding = true;
			do {
				var mp = Mouse.GetPosition(_dataGrid);
				if (VisualTreeHelper.HitTest(_dataGrid, mp) == null) {
					_functionButtonHiding = false;
					_functionButtonPopup.Hide();
					return;
				}
				await Task.Delay(100);
			} while (_functionButtonHiding);
		}

		public void AddTableControlPopup(Action<ContextMenu> createContextMenuAction) {
			_tableControlPopup = new TableControlPopup(_dataGrid, _uiGlobal.HoverPopupKeyState,
				createContextMenuAction);
		}


		// ReSharper disable once UnusedMember.Global
		public MenuItem CreateVisibleFieldsMenu() {
			return CreateVisibleFieldsMenu(_table, _dataGrid, _uiGlobal.GlobalSetting);
		}

		/// <summary>
		/// Builds a checkable item for each field of each band, following the band tree from the
		/// given band (the root by default), and ends with an item that restores the initial field
		/// layout. Bands are read under the database access lock.
		/// </summary>
		public static MenuItem CreateVisibleFieldsMenu(ITable table, XamDataGrid dataGrid, IGlobalSetting setting, IBand band = null) {
			var menu = new MenuItem { Header = "表示フィールド" };
			Dictionary<BandId, FieldLayout> fieldLayoutDic;
			// Field layouts are keyed by band id; ToDictionary throws if two normal layouts share
			// one.
			fieldLayoutDic = dataGrid.FieldLayouts.Where(DataGridFieldManager.IsNormalBand).ToDictionary(DataGridFieldManager.GetBandId);
			using (table.Db.BeginAccessLock()) {
				if (band == null) {
					band = table.GetRootBand();
				}
				// ReSharper disable once AssignNullToNotNullAttribute
				AddVisibleFieldsMenu(menu.Items, band, fieldLayoutDic);
			}

			menu.AddItems(new Separator(), MenuMaker.Leaf("初期表示に戻す", () => {
				InitializeFieldOrder(dataGrid, setting);
			}));
			return menu;
		}

		/// <summary>
		/// A band with no matching field layout adds nothing, and its child bands are skipped as
		/// well. Fields come in on-screen position order, and each child band becomes a submenu
		/// built by recursion.
		/// </summary>
		private static void AddVisibleFieldsMenu(ItemCollection menuItems, IBand band, Dictionary<BandId, FieldLayout> fieldLayoutDic) {
			if (fieldLayoutDic.TryGetValue(band.Id, out var fieldLayout)) {
				var uis = DataGridFieldManager.GetPositionSortedNormalFields(fieldLayout);
				for (var i = 0; i < uis.Length; i++) {
					var uiField = uis[i];
					var menu = new MenuItem {
						Header = uiField.Label,
						IsChecked = uiField.Visibility == Visibility.Visible,
					};
					menu.Click += (sender, args) => {
						uiField.Visibility = (uiField.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
					};
					// 非表示の項目を飛ばすとその後リサイズしたときに適切でないので非表示でも設定
					menuItems.Add(menu);
				}
				foreach (var childBand in band.GetChildren()) {
					var bandMenu = new MenuItem {
						Header = childBand.Name,
					};
					AddVisibleFieldsMenu(bandMenu.Items, childBand, fieldLayoutDic);
					menuItems.Add(bandMenu);
				}
			}
		}

		/// <summary>
		/// The layout list is captured once. The reset runs at once and again through the
		/// dispatcher queue, so it is applied a second time after work already waiting there.
		/// </summary>
		private static void InitializeFieldOrder(XamDataGrid dataGrid, IGlobalSetting setting) {
			var fieldLayouts = dataGrid.FieldLayouts.Where(DataGridFieldManager.IsNormalBand).ToArray();
			void Act() {
				foreach (var fieldLayout in fieldLayouts) {
					DataGridFieldManager.InitializeChildBandOrNormalFields(fieldLayout, setting);
				}
			}
			Act();
			dataGrid.Dispatcher.BeginInvoke((Action)Act);
		}

		/// <summary>
		/// Builds the column header menu: sorting and ordering, then filter and aggregate, then fix
		/// and hide, and the auto-width item only outside layout editing. Several makers return
		/// null when their feature is not available.
		/// </summary>
		private void CreateFieldHeaderContextMenu(ContextMenu menu, LabelPresenter labelPresenter) {
			var field = labelPresenter.Field;
			var dbField = GetDbField(field);

			menu.AddItems(
				_sortManager.MakeAscendingMenu(field),
				_sortManager.MakeDescendingMenu(field),
				MakeOrderingMenu(dbField),
				new Separator(),
				MakeFilterMenu(dbField),
				MakeAggregateMenu(dbField),
				new Separator(),
				MakeFieldFixMenu(_fieldControlPopup, field),
				MakeFieldHiddenMenu(_fieldControlPopup, field)

			);
			if (!IsLayoutEditing) {

				menu.AddItems(
				new Separator(),
				_fieldWidthController.MakeAutoWidthMenu(field)
				);
			}
		}

		/// <summary>
		/// Null unless record ordering was enabled and the field belongs to the root band.
		/// </summary>
		private object MakeOrderingMenu(IField dbField) {
			if (_orderingHelper == null || !dbField.IsInRoot()) {
				return null;
			}
			return MenuMaker.Leaf("任意な順...", () => _orderingHelper.InvokeRecordOrdering(null));
		}

		private object MakeFilterMenu(IField dbField) => MakeFilterMenu(dbField, _makeFilterMenuAction);

		/// <summary>
		/// The caller's callback fills the filter entries; with no callback, or when it adds
		/// nothing, no filter menu is returned.
		/// </summary>
		public static object MakeFilterMenu(IField dbField, Action<IField, IList<object>> makeFilterMenuAction) {
			var menuList = new List<object>();
			makeFilterMenuAction?.Invoke(dbField, menuList);
			if (menuList.Count == 0) {
				return null;
			}
			var filterMenu = MenuMaker.Branch("検索", menuList.ToArray());
			IconDictionary.SetIcon(filterMenu, "FindIconStyle");
			return filterMenu;
		}

		/// <summary>
		/// Choosing a type adds the aggregate to the manager first, then raises
		/// AggregateMenuSelected with the same field and type.
		/// </summary>
		private MenuItem MakeAggregateMenu(IField field) {
			if (_aggregateManager == null) {
				return null;
			}
			var menuList = new List<object>();
			AddAggregateMenu(menuList, field, null, _aggregateManager, aggregateType => { 
				_aggregateManager.AddAggregateItem(field, aggregateType);
				AggregateMenuSelected?.Invoke(this, new AggregateEventArgs(field, aggregateType));
			});
			var filterMenu = MenuMaker.Branch("集計", menuList.ToArray());
			IconDictionary.SetIcon(filterMenu, "SigmaIconStyle");
			return filterMenu;
		}

		/// <summary>
		/// Adds one item for each of the six aggregate types; an item is enabled only when the
		/// field's actual data type can be aggregated that way, and checked when it equals
		/// aggregateType. A null aggregateType leaves every item unchecked.
		/// </summary>
		public static void AddAggregateMenu(IList<object> menuList, IField field,
			AggregateType? aggregateType, AggregateManager aggregateManager, Action<AggregateType> executeAction) {
			var aggregateTypes = new[] {
				AggregateType.Sum,
				AggregateType.Count, AggregateType.Avg,
				AggregateType.Max, AggregateType.Min, AggregateType.StDev,
			};
			var actualDataType = field.GetActualDataType();
			foreach (var type in aggregateTypes) {
				var menu = MenuMaker.Leaf(type.GetName(), () => {
					executeAction(type);
				}, () =>
					AggregateManager.CanAggregate(actualDataType, type),
					() =>
						type == aggregateType);
				menuList.Add(menu);
			}
		}

		public static MenuItem MakeFieldFixMenu(FieldControlPopup fieldControlPopup, Field uiField) {
			return MenuMaker.Leaf("フィールド固定", () => SwitchFieldFix(fieldControlPopup, uiField), null, () => IsFixedField(uiField));
		}

		public static MenuItem MakeFieldHiddenMenu(FieldControlPopup fieldControlPopup, Field uiField) {
			return MenuMaker.Leaf(FieldHiddenMenuName, () => SwitchFieldVisibility(fieldControlPopup, uiField), null, () => IsHiddenField(uiField));
		}

		/// <summary>
		/// The field control popup is closed first, then the field toggles between fixed to the
		/// near edge and scrollable.
		/// </summary>
		private static void SwitchFieldFix(FieldControlPopup fieldControlPopup, Field uiField) {
			fieldControlPopup.Close();
			uiField.FixedLocation = (uiField.FixedLocation == FixedFieldLocation.FixedToNearEdge) ? FixedFieldLocation.Scrollable : FixedFieldLocation.FixedToNearEdge;
		}

		private static bool IsFixedField(Field uiField) => uiField.FixedLocation == FixedFieldLocation.FixedToNearEdge;
		/// <summary>
		/// Toggles visibility, and raises the popup's field-hidden notice only when the field has
		/// just been collapsed.
		/// </summary>
		private static void SwitchFieldVisibility(FieldControlPopup fieldControlPopup, Field uiField) {
			fieldControlPopup.Close();
			uiField.Visibility = uiField.Visibility == Visibility.Collapsed  ? Visibility.Visible : Visibility.Collapsed;
			if (uiField.Visibility == Visibility.Collapsed) {
				fieldControlPopup.InvokeFieldHidden();
			}
		}

		private static bool IsHiddenField(Field uiField) => uiField.Visibility == Visibility.Collapsed;


		public void SetAutoFieldWidthAll() {
			_fieldWidthController.SetAutoFieldWidthAll();
		}

		public bool IsEditDialogOpening() => _openMarkPopup.IsLeftClicking();

		public void SetupRecordSelectorPopup(RecordControlParam param) {
			_recordControlPopup.Param = param;
		}

		private void RecordSelectorPopupDeleteClick(object sender, RoutedEventArgs e) {
			_recordControlPopup.Close();
			DeleteSelectedRecords(true, true);
		}

		/// <summary>
		/// Returns false when no records are targeted. Otherwise it returns true, whether the rows
		/// were deleted or a not-permitted message was shown instead.
		/// </summary>
		[SuppressMessage("Style", "IDE0060:未使用のパラメーターを削除します", Justification = "<保留中>")]
		public bool DeleteSelectedRecords(bool shouldExistTarget, bool fromRecordControlPopup) {
			if (GetSelectedRecords(shouldExistTarget, fromRecordControlPopup).Length == 0) {
				return false;
			}
			// 最初のカレントレコード（Discardで変動する）
			var record = _dataGrid.ActiveRecord;
			if (_recordControlPopup.Param?.CanDeleteRecord(record) == false) {
				var caption = _recordControlPopup.Param?.GetDeleteRecordCaption(record) ?? "行削除";
				_uiGlobal.ShowNotPermittedMessage(caption);
				return true;
			}
			DataPresenterCommands.DeleteSelectedDataRecords.Execute(null, _dataGrid);
			return true;
		}

		/// <summary>
		/// On an existing data row, opens all selected records; on any other row, such as the add
		/// row, it raises OpenRecords with an empty id.
		/// </summary>
		private void RecordSelectorPopupOpenClick(object sender, RoutedEventArgs e) {
			_recordControlPopup.Close();
			var record = _recordControlPopup.RecordPresenter.Record;
			if (record == null) {
				return;
			}
			if (IsDataRecordExisting(record)) {
				var viewRootRecords = GetSelectedRecords(true, true);
				InvokeOpenRecords(viewRootRecords);
			} else {
				OpenRecords?.Invoke(this, new RecordsEventArgs(_table, new[] { RecordId.Empty }));
			}
		}

		private static bool IsDataRecordExisting(Record record) {
			if (!(record.UltimateParentRecord is DataRecord parentRecord)) {
				return false;
			}
			return parentRecord.IsDataRecord;
		}

		/// <summary>
		/// From the record popup, the popup's target record is made the only selection unless it is
		/// already selected, and its root record goes first in the list. Otherwise the active
		/// record is added to the selection. Root records of all selected rows are then appended
		/// without duplicates.
		/// </summary>
		public ViewRootRecord[] GetSelectedRecords(bool shouldExistTarget, bool fromRecordControlPopup) {
			var list = new List<ViewRootRecord>();
			if (fromRecordControlPopup) {
				var dataRecord = _recordControlPopup.GetTargetRecord();
				if (dataRecord == null) {
					return new ViewRootRecord[] { };
				}
				if (!dataRecord.IsSelected) {
					_dataGrid.SelectedItems.Records.Clear();
					dataRecord.IsSelected = true;
					dataRecord.IsActive = true;
				}
				if (dataRecord.UltimateParentRecord is DataRecord parent) {
					if (parent.DataItem is ViewRootRecord viewRootRecord) {
						list.Add(viewRootRecord);
					}
				}
			} else {
				var record = _dataGrid.ActiveRecord;
				if (record != null) {
					record.IsSelected = true;
				}
			}
			var records = _dataGrid.SelectedItems.Records.OfType<DataRecord>().Select(dRecord => dRecord.DataItem).OfType<IViewRecord>().Select(vRecord => vRecord.ViewRoot);
			foreach (var record in records) {
				if (!list.Contains(record)) {
					list.Add(record);
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// Ids are deduplicated in first-seen order, and a null root becomes the empty id; for
		/// example roots a, null, a, b give three ids: a's, empty, b's. Opening stops if the user
		/// declines the large-count prompt.
		/// </summary>
		public void InvokeOpenRecords(params ViewRootRecord[] viewRootRecords) {
			var recordIds = new List<RecordId>();
			var recordIdSet = new HashSet<RecordId>();
			foreach (var viewRootRecord in viewRootRecords) {
				var recordId = viewRootRecord == null ? RecordId.Empty : viewRootRecord.RecordId;
				if (!recordIdSet.Contains(recordId)) {
					recordIdSet.Add(recordId);
					recordIds.Add(recordId);
				}
			}
			if (!CardTargetCountCheck(recordIds.Count, "カードで開く")) {
				return;
			}
			OpenRecords?.Invoke(this, new RecordsEventArgs(_table, recordIds.ToArray()));
		}

		/// <summary>
		/// At or below the limit this returns true without asking; above it the user must answer OK
		/// to continue.
		/// </summary>
		public bool CardTargetCountCheck(int count, string caption) {
			if (count > CardTargetCountLimit) {
				var message = $"処理対象が多い({count}個)です。処理を続けてよろしいですか？";
				if (_uiGlobal.ShowMessage(message, caption, MessageBoxButton.OKCancel) != MessageBoxResult.OK) {
					return false;
				}
			}
			return true;
		}

		private void ShowOpenMarkPopup(UIElement editor, CellButtonContext cellButtonContext, OpenMode mode) {
			_openMarkPopup.Show(editor, cellButtonContext);
			_openMode = mode;
		}

		private void HideOpenMarkPopup() {
			_openMarkPopup.Hide();
			_openMode = OpenMode.None;
		}

		/// <summary>
		/// Opens the editor recorded in _openMode for the active cell. The mark is hidden only when
		/// the manager reports that its editor was shown; None just hides the mark.
		/// </summary>
		private void OpenMarkPopupClick(object sender, RoutedEventArgs e) {
			var cell = _dataGrid.ActiveCell;
			if (cell == null) {
				return;
			}
			var field = cell.Field;
			var viewRecord = GetViewRecord(cell.Record);
			object value = null;
			if (viewRecord != null) {
				value = viewRecord[field.Index];
			}
			var dbField = GetDbField(field);
			var presenter = CellValuePresenter.FromCell(cell);
			var cellButtonContext = _openMarkPopup.CellButtonContext;
			var isNewRecord = cellButtonContext.IsNewRecord;
			// Read-only status comes from the new-record flag stored when the mark was shown, not
			// from the current row.
			var readOnly = dbField.IsReadOnly(isNewRecord, DbPermissions);
			var zoom = GetZoom();
			switch (_openMode) {
			case OpenMode.MultiValue:
				if (MultiValueEdit.ShowEditor(this, presenter, field.Label, value as Array, dbField, isNewRecord, zoom, cell)) {
					HideOpenMarkPopup();
				}
				break;
			case OpenMode.LongText:
				if (LongTextEdit.ShowEditor(this, presenter, field.Label, value as string, dbField, readOnly, zoom, cell)) {
					HideOpenMarkPopup();
				}
				break;
			case OpenMode.None:
				HideOpenMarkPopup();
				break;
			default:
				throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Does nothing if the grid was unloaded while the dialog was open. A value is read from
		/// the manager only when the data changed, and focus goes back to the grid afterwards.
		/// </summary>
		public void EditorClosed(IEditManager manager, EditDialogClosedEventArgs args) {
			if (!_dataGrid.IsLoaded) {
				// ディスカードなどでデータグリッドがはずされていたら何もしない。
				return;
			}
			var cell = args.Context as Cell;
			var isDataChanged = args.IsDataChanged;
			object editValue;
			switch (manager.EditType) {
			case EditManagerType.MultiValue:
				editValue = isDataChanged ? MultiValueEdit.GetDataArray(this) : null;
				break;
			case EditManagerType.LongText:
				editValue = isDataChanged ? LongTextEdit.GetText(this) : null;
				break;
			default:
				throw new ArgumentOutOfRangeException("EditManagerType");
			}
			ApplyEditDialogContents(isDataChanged, cell, editValue);
			_dataGrid.Focus();
		}

		/// <summary>
		/// Edit mode is restarted even when nothing changed. A changed value is written through an
		/// editing context, which is skipped if it reports an error, and then the cell display is
		/// refreshed.
		/// </summary>
		private void ApplyEditDialogContents(bool isDataChanged, Cell cell, object value) {
			DataPresenterCommands.StartEditMode.Execute(null, _dataGrid);
			if (!isDataChanged) {
				return;
			}
			using (var editingContext = _cellEditingFunc(cell)) {
				if (editingContext.IsError) {
					return;
				}
				var field = cell.Field;
				var viewRecord = GetViewRecord(cell.Record);
				viewRecord[field.Index] = value;
				cell.Record.RefreshCellValue(field);
			}
		}

		#region ドラッグ系処理

		/// <summary>
		/// Chooses the editing path from the field's data type. Outside layout editing, the edit
		/// button popup is shown once per cell, and only when zip conversion or calculation
		/// auto-input gives it something to do.
		/// </summary>
		public void StartCellEdit(ValueEditor editor, Cell cell, IField dbField, ViewTable viewTable,
			CellButtonContext cellButtonContext) {
			if (IsMultiEditData(dbField)) {
				StartMultiValueEdit(editor, cell, dbField, cellButtonContext);
			} else if (dbField.DataType == DataType.LongText) {
				StartLongTextEdit(editor, cell, dbField, cellButtonContext);
			} else if (dbField.DataType == DataType.DateTime) {
				StartDateTimeEdit(editor);
			}
			if (IsLayoutEditing) {
				return;
			}
			if (!_editFunctionButtonPopup.IsShown(cell)) {
				var actions = new EditFunctionButtonPopup.Actions();
				SetZipAddressConvert(editor, cell, dbField, viewTable, cellButtonContext, actions);
				SetCalculationAutoInput(cell, dbField, actions);
				if (actions.HasAction) {
					_editFunctionButtonPopup.Show(cell, editor, actions);
				}
			}
		}

		/// <summary>
		/// An empty cell in a read-only field gets no open mark, since there is nothing to view or
		/// edit; a cell that holds values gets it even when read-only.
		/// </summary>
		private void StartMultiValueEdit(ValueEditor editor, Cell cell, IField dbField, CellButtonContext cellButtonContext) {
			if (cell.Value == null) {
				var newRecord = cellButtonContext.IsNewRecord;
				if (dbField.IsReadOnly(newRecord, DbPermissions)) {
					return;
				}
			}
			ShowOpenMarkPopup(editor, cellButtonContext, OpenMode.MultiValue);
			_fieldManager.MultiValueField.StartEditing(cell, dbField);
		}

		private void StartLongTextEdit(ValueEditor editor, Cell cell, IField dbField, CellButtonContext cellButtonContext) {
			ShowOpenMarkPopup(editor, cellButtonContext, OpenMode.LongText);
		}

		/// <summary>
		/// Removing the handler before adding it keeps one subscription when the same editor starts
		/// editing again.
		/// </summary>
		public static void StartDateTimeEdit(ValueEditor editor) {
			var dateTimeEditor = (XamDateTimeEditor)editor;
			dateTimeEditor.DropDownClosed -= DateTimeEditorDropDownClosed;
			dateTimeEditor.DropDownClosed += DateTimeEditorDropDownClosed;
		}

		public static void DateTimeEditorDropDownClosed(object sender, RoutedEventArgs e) {
			if (!(sender is XamDateTimeEditor editor)) {
				return;
			}
			if (editor.Text.Length >= CardTargetCountLimit) {
				editor.SelectionLength = 0;
				editor.SelectionStart = CardTargetCountLimit;
			}
		}

		/// <summary>
		/// Always off in view mode. An on or off choice stored for this record and field wins;
		/// otherwise the field's timing decides, using the new-record timing or the existing-record
		/// timing.
		/// </summary>
		internal static bool IsCalculationAutoInputOn(IField field, IRecord record,
			EditingRecordCellState state, ViewRootRecord viewRootRecord) {
			if (viewRootRecord.ViewTable.IsViewMode) {
				return false;
			}
			// 強制ON／OFFを保持
			var mode = state?.GetCalculationAutoInputMode(record, field.Id);
			if (mode != null) {
				return mode.Value;
			}
			// 新規の時、なんらかのタイミングがONなら
			// データ確定済は、計算する時ON
			var timing = viewRootRecord.IsNewRecord
				? CalculationAutoInputTiming.NewRecordEditing
				: CalculationAutoInputTiming.ExistingRecordEditing;
			return field.HasCalculationAutoInputTiming(timing);
		}

		/// <summary>
		/// Only for writable calculation fields on a view record. The toggle action fills the value
		/// when switched on; if the calculation throws, the toggle goes back off and the message is
		/// shown asynchronously, and the final state is stored on the record.
		/// </summary>
		private void SetCalculationAutoInput(Cell cell, IField dbField, EditFunctionButtonPopup.Actions actions) {
			if (!dbField.IsCalculationAutoInput()) {
				return;
			}
			var viewRecord = GetViewRecord(cell.Record);
			if (viewRecord == null) {
				return;
			}
			var isNewRecord = viewRecord.ViewRoot.IsNewRecord;
			if (dbField.IsReadOnly(isNewRecord, DbPermissions)) {
				// 編集不能
				return;
			}
			UpdateCalculationButton(viewRecord, dbField);
			actions.CalculationAction = (isOn, toggleButton) => {
				if (isOn) {
					try {
						InputCalculationValue(cell, dbField, viewRecord, true);
					} catch (CalculationRuntimeException e) {
						toggleButton.IsChecked = isOn = false;
						_uiGlobal.BeginShowMessage("自動入力に失敗しました。\n" + e.UserMsg);
					}
				}
				viewRecord.SetCalculationAutoInputMode(dbField.Id, isOn);
			};
		}

		private void UpdateCalculationButton(IViewRecord viewRecord, IField dbField) {
			_editFunctionButtonPopup.IsCalculationMode = viewRecord.IsCalculationAutoInputOn(dbField);
		}

		/// <summary>
		/// Edit mode must be on before the editing context is taken. The calculation runs under the
		/// database lock and is dropped if the field no longer auto-inputs; only a successful input
		/// notifies the view table for this one field.
		/// </summary>
		private void InputCalculationValue(Cell cell, IField dbField, IViewRecord viewRecord, bool throwable) {
			// 未編集状態なら編集状態にする
			SetEditMode(cell);
			// NG時は呼び出し元でハンドルする必要があるのでnullによる機能停止を返却値にしない
			using (var _ = _cellEditingFunc(cell)) {
				if (_.IsError) {
					return;
				}
				using (Db.BeginAccessLock()) {
					if (dbField.IsCalculationAutoInput()) {
						var record = viewRecord.Record;
						var value = dbField.CalculateAutoInputCellValue(record, throwable);
						viewRecord.InputCell(dbField, value);
					} else {
						return;
					}
				}
				// テーブル更新をナビ上統括して待ち合わせると全行変更で時間がかかるので、特別にこのタイミングですぐコミットする
				viewRecord.ViewTable.NotifyRefreshed(viewRecord, new[] { dbField.Id });
			}
		}

		/// <summary>
		/// Clears any earlier target, then looks for a visible address column tied to this zip
		/// field. If the address field is writable, an empty address cell becomes the automatic
		/// target, for example a null value formats to an empty string. The button action converts
		/// on demand either way.
		/// </summary>
		private void SetZipAddressConvert(ValueEditor editor, Cell cell, IField dbField, ViewTable viewTable, CellButtonContext cellButtonContext, EditFunctionButtonPopup.Actions actions) {
			Field addressField;
			using (Db.BeginAccessLock()) {
				_zipConvertingAddressField = null;
				addressField = GetZipAddressField(cell, dbField, viewTable);
				if (addressField != null) {
					var addressDb = dbField.Band.GetField(dbField.ZipCodeDetail.AddressFieldId);
					var isNewRecord = cellButtonContext.IsNewRecord;
					if (addressDb.IsReadOnly(isNewRecord, DbPermissions)) {
						// 編集不能
						return;
					}
					var zipChildCell = cell.Record.Cells[addressField.Index];
					var zipChildValue = zipChildCell.Value;
					if (string.Format("{0}", zipChildValue).Length == 0) {
						_zipConvertingAddressField = addressField;
					}
					actions.ZipAction = () => {
						SetEditMode(cell);
						using (var _ = _cellEditingFunc(cell)) {
							if (_.IsError) {
								return;
							}
							ConvertZipAddress(dbField.ZipCodeDetail, addressField, editor, cell);
						}
					};
				}
			}
		}

		/// <summary>
		/// Returns null when the field has no zip address field, when that field has no column in
		/// the view table, or when its column is hidden.
		/// </summary>
		private static Field GetZipAddressField(Cell cell, IField dbField, ViewTable viewTable) {
			var addressDbField = dbField.GetZipConvertingAddressField();
			if (addressDbField == null) {
				return null;
			}
			var uiFieldIndex = viewTable.FindUiFieldIndex(addressDbField.Id, out _);
			if (uiFieldIndex < 0) {
				return null;
			}
			var addressField = cell.Record.FieldLayout.Fields[uiFieldIndex];
			if (addressField.Visibility != Visibility.Visible) {
				return null;
			}
			return addressField;

		}

		/// <summary>
		/// Activates the cell and starts edit mode only if it is not editing already.
		/// </summary>
		private void SetEditMode(Cell cell) {
			if (cell.IsInEditMode) {
				return;
			}
			cell.IsActive = true;
			DataPresenterCommands.StartEditMode.Execute(null, _dataGrid);
		}

		// ReSharper disable once UnusedMemberInSuper.Global
		public void ProcessCellChange(ValueEditor editor, Cell cell) {
			if (_zipConvertingAddressField != null) {
				var field = GetDbField(cell.Field);
				ConvertZipAddress(field.ZipCodeDetail, _zipConvertingAddressField, editor, cell);
			}
		}

		/// <summary>
		/// The lookup runs in UiGlobal; an empty result clears the address cell by writing null.
		/// </summary>
		private void ConvertZipAddress(ZipCodeDetail zipCodeDetail, Field zipConvertingAddressField,
			ValueEditor editor, Cell cell) {
			var viewRecord = GetViewRecord(cell.Record);
			_uiGlobal.LookupAndSetZipAddress(zipCodeDetail,
				$"{editor.Value}", editor,
				result =>
					viewRecord.SetValueAuto(zipConvertingAddressField.Index, result.Length == 0 ? null : result)
			);
		}

		/// <summary>
		/// Both editors are asked to hide for this owner, whichever one is open.
		/// </summary>
		private void CloseEditDialog() {
			MultiValueEdit.HideEditor(this);
			LongTextEdit.HideEditor(this);
		}

		/// <summary>
		/// Returns false and leaves the edit button visible when the dialog refuses to close or the
		/// grid edit cannot end; the button is hidden only after a successful end.
		/// </summary>
		public bool EndCellEdit(IField dbField, bool discard = false) {
			if (IsMultiEditData(dbField)) {
				if (!EndMultiValueEdit(discard)) {
					return false;
				}
			} else if (dbField.DataType == DataType.LongText) {
				if (!EndLongTextEdit(discard)) {
					return false;
				}
			} else {
				if (!EndEditMode(_dataGrid, discard)) {
					return false;
				}
			}
			_editFunctionButtonPopup.Hide();
			return true;
		}

		/// <summary>
		/// Order matters: the dialog is hidden first, then the grid edit ends, then the open mark
		/// goes away; a failure at any step stops the rest.
		/// </summary>
		private bool EndMultiValueEdit(bool discard = false) {
			if (!MultiValueEdit.HideEditor(this)) {
				return false;
			}
			if (!EndEditMode(_dataGrid, discard)) {
				return false;
			}
			HideOpenMarkPopup();
			return true;
		}

		private bool EndLongTextEdit(bool discard = false) {
			if (!LongTextEdit.HideEditor(this)) {
				return false;
			}
			if (!EndEditMode(_dataGrid, discard)) {
				return false;
			}
			HideOpenMarkPopup();
			return true;
		}

		/// <summary>
		/// Checks only edits that are accepted and not forced. Number and date fields are
		/// validated, which may cancel the end; a returned message is shown; the zip target is
		/// cleared in all these cases.
		/// </summary>
		public void EditModeEndingHandler(object sender, EditModeEndingEventArgs e) {
			if (!e.AcceptChanges) {
				return;
			}
			// CrewCellUpdateErrorFlagStarterのForceは例外時のみ
			if (e.Force) {
				return;
			}
			var dbField = GetDbField(e.Cell.Field);
			var dataType = dbField.DataType;
			string message;
			switch (dataType) {
			case DataType.Number:
				message = NumberEditEnding(e, dbField, dbField.IsMultiValue);
				break;
			case DataType.DateTime:
				message = DateTimeEditEnding(e, dbField.IsMultiValue);
				break;
			default:
				message = null;
				break;
			}
			if (message != null) {
				_uiGlobal.ShowMessage(message);
			}
			_zipConvertingAddressField = null;
		}

		/// <summary>
		/// Discarding always succeeds. Without an active cell in edit mode there is nothing to end,
		/// which counts as success.
		/// </summary>
		public static bool EndEditMode(DataPresenterBase dataPresenter, bool discard = false) {
			if (discard) {
				DataGridUtility.EndEditModeAndDiscardChanges(dataPresenter);
				return true;
			}
			var cell = dataPresenter.ActiveCell;
			if (cell == null || !cell.IsInEditMode) {
				return true;
			}
			// ここでセルの値が更新され、セル値の更新に失敗するとロールバックされる。
			return cell.EndEditMode();
		}


		/// <summary>
		/// Multi-value fields are edited through the dialog except those whose cell type is
		/// RecordId.
		/// </summary>
		public static bool IsMultiEditData(IField dbField) =>
			dbField.IsMultiValue && dbField.GetCellType() != typeof(RecordId);



		public bool HasDataToCommit() {
			// CancelしてもFalseにならない不具合のワークアラウンド
			return MultiValueEdit.HasEditingData(this) || LongTextEdit.HasEditingData(this);
		}
		#endregion

		/// <summary>
		/// Returns null for special rows that are not data records, or when the data item is not a
		/// view record.
		/// </summary>
		public static IViewRecord GetViewRecord(Record record) {
			if (!(record is DataRecord dataRecord)) {
				return null;
			}
			return dataRecord.DataItem as IViewRecord;
		}

		public static ViewRootRecord GetViewRootRecord(Record ultimateParentRecord) {
			var viewRecord = GetViewRecord(ultimateParentRecord);
			if (viewRecord == null) {
				return null;
			}
			return viewRecord.ViewRoot;
		}

		private static IField GetDbField(Field uiField) => DataGridFieldManager.GetDbField(uiField, true);

		/// <summary>
		/// Each record must be a DataRecord, or the cast throws; a data item that is not a view
		/// record gives a null entry.
		/// </summary>
		public static IViewRecord[] GetViewRecords(ICollection<Record> records) {
			return records
				.Select(r => ((DataRecord)r).DataItem as IViewRecord)
				.ToArray();
		}

		/// <summary>
		/// Drops rows without a root record id and keeps each id once, in first-seen order, because
		/// set.Add returns false for repeats.
		/// </summary>
		public static RecordId[] GetFixedRecordIds(ICollection<Record> records) {
			var set = new HashSet<RecordId>();
			return records
				.Select(record => GetViewRootRecord(record)?.RecordId ?? RecordId.Empty)
				.Where(id => !id.IsEmpty && set.Add(id)).ToArray();
		}

		/// <summary>
		/// Returns the shared root only when every view record has the same one; a null or empty
		/// array gives null.
		/// </summary>
		public static ViewRootRecord GetCommonViewRootRecord(IViewRecord[] viewRecords) {
			if (viewRecords == null || viewRecords.Length == 0) {
				return null;
			}
			var viewRootRecord = viewRecords[0].ViewRoot;
			if (viewRecords.All(r => r.ViewRoot == viewRootRecord)) {
				return viewRootRecord;
			}
			return null;
		}

		/// <summary>
		/// Multi-value input fails only when the array holds a NaN. Single input passes when empty,
		/// or when it parses, in which case the parsed number replaces the editor value. On failure
		/// the end is cancelled unless forced, and the message is returned.
		/// </summary>
		public static string NumberEditEnding(EditModeEndingEventArgs e, ICellValueFormat cellValueFormat, bool isMultiValue = false) {
			if (isMultiValue) {
				if (!(e.Editor.Value is double[] values)
					|| !values.Any(double.IsNaN)) {
					return null;
				}
			} else {
				var text = e.Editor.Text;
				if (string.IsNullOrEmpty(text)) {
					return null;
				}
				if (CellValueDefines.ParseToDouble(text, out var value, cellValueFormat)) {
					e.Editor.Value = value;
					return null;
				}
			}
			if (!e.Force) {
				e.Cancel = true;
			}
			return "数値を入力してください。";
		}

		/// <summary>
		/// For multi-value fields the editor is found by name inside the cell presenter instead of
		/// using e.Editor. The result follows the same cancel-unless-forced rule as numbers.
		/// </summary>
		public static string DateTimeEditEnding(EditModeEndingEventArgs e, bool isMultiValue = false) {
			ValueEditor editor;
			if (isMultiValue) {
				editor = Infragistics.Windows.Utilities.GetDescendantFromName(CellValuePresenter.FromCell(e.Cell), "EditModeEditor") as ValueEditor;
			} else {
				editor = e.Editor;
			}
			if (CorrectDateTimeText(editor)) {
				return null;
			}
			if (!e.Force) {
				e.Cancel = true;
			}
			return "日付を入力してください。";
		}

		/// <summary>
		/// A valid value is accepted as is. Otherwise the corrected text is tried, and if it is
		/// still invalid the original text is put back, so a failed fix does not change what the
		/// user typed.
		/// </summary>
		private static bool CorrectDateTimeText(ValueEditor editor) {
			if (editor.IsValueValid) {
				return true;
			}
			var text = editor.Text;
			var correctedText = StringUtility.CorrectDateTime(text);
			if (correctedText != null) {
				editor.Text = correctedText;
				if (editor.IsValueValid) {
					return true;
				}
				editor.Text = text;
			}
			return false;
		}

		/// <summary>
		/// Moves to the first or last cell, falls back to the add row when nothing got activated,
		/// moves to the first or last cell within an add row, then scrolls the cell into view and
		/// focuses its editor or starts edit mode.
		/// </summary>
		public static void SetFocusAndActivateCell(XamDataGrid dataGrid, bool isFirst) {
			Keyboard.Focus(dataGrid);
			if (isFirst) {
				DataPresenterCommands.CellFirstOverall.Execute(null, dataGrid);
			} else {
				DataPresenterCommands.CellLastOverall.Execute(null, dataGrid);
			}
			if (dataGrid.ActiveCell == null) {
				// 追加レコードがない場合にもカレントセルを置く
				var record = dataGrid.RecordManager.CurrentAddRecord;
				if (record != null) {
					record.IsActive = true;
				}
			}
			if ((dataGrid.ActiveRecord as DataRecord)?.IsAddRecord ?? false) {
				if (isFirst) {
					DataPresenterCommands.CellFirstInRecord.Execute(null, dataGrid);
				} else {
					DataPresenterCommands.CellLastInRecord.Execute(null, dataGrid);
				}
			}
			var cell = dataGrid.ActiveCell;
			if (cell != null) {
				dataGrid.BringCellIntoView(cell);
				if (cell.IsInEditMode) {
					CellValuePresenter.FromCell(cell)?.Editor?.Focus();
				} else {
					DataPresenterCommands.StartEditMode.Execute(null, dataGrid);
				}
			}
		}

		/// <summary>
		/// Returns true only when the cell is active, the grid is loaded and the cell is actually
		/// in edit mode after the command.
		/// </summary>
		public static bool SetEditMode(XamDataGrid dataGrid, Cell cell) {
			if (!SetActive(dataGrid, cell)) {
				return false;
			}
			if (!dataGrid.IsLoaded) {
				return false;
			}
			DataPresenterCommands.StartEditMode.Execute(null, dataGrid);
			return cell.IsInEditMode;
		}

		/// <summary>
		/// The grid can refuse activation, so the record and then the cell are checked again after
		/// being set.
		/// </summary>
		public static bool SetActive(XamDataGrid dataGrid, Cell cell) {
			if (cell == null) {
				return false;
			}
			cell.Record.IsActive = true;
			if (!cell.Record.IsActive) {
				return false;
			}
			cell.IsActive = true;
			if (!cell.IsActive) {
				return false;
			}
			dataGrid.BringCellIntoView(cell);
			return true;
		}

		public static void CommitAddRecord(Record record) {
			if (record is DataRecord dataRecord && dataRecord.IsAddRecord == true) {
				dataRecord.RecordManager.CommitAddRecord();
			}
		}

		/// <summary>
		/// First and Last skip special records, while Add takes the last viewable record of any
		/// kind. When no record matches, nothing changes.
		/// </summary>
		public void JumpRecordTo(RecordPosition position) {
			if (position == RecordPosition.None) {
				return;
			}
			Record record;
			switch (position) {
			case RecordPosition.First:
				record = _dataGrid.ViewableRecords.FirstOrDefault(r => !r.IsSpecialRecord);
				break;
			case RecordPosition.Last:
				record = _dataGrid.ViewableRecords.LastOrDefault(r => !r.IsSpecialRecord);
				break;
			case RecordPosition.Add:
				record = _dataGrid.ViewableRecords.LastOrDefault();
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(position), position, null);
			}
			if (record != null) {
				record.IsActive = true;
				_dataGrid.BringRecordIntoView(record);
			}
		}

		private enum OpenMode {
			None,
			MultiValue,
			LongText
		}
	}
}
