/*
 * Shows the child records of one band in an Infragistics XamDataGrid docked inside a card window.
 * The constructor builds a DataGridHelper and, outside layout editing, a SortHelper, then hooks
 * the grid events. UpdateColumns rebuilds the columns for a ViewBand and clears the data source.
 * UpdateRecords then binds a ViewChildTable and applies any pending layout content once. Edits,
 * row deletion and drag reordering go through the parent CardWindow, DbPermissions and the view
 * root record's EditLock. Tab and Shift+Tab move focus between this pane and the window's other
 * tab stops.
 */
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.DockManager;
using Infragistics.Windows.Editors;
using DataStructure.Permissions;
using Main.Data;
using Main.LayoutKeeping;
using Main.LayoutKeeping.FieldWidth;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.DataGrid.Sort;
using UiSupporting.Managers;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;

namespace Main.Card
{
  /// <summary>
  /// ChildRecordsPane.xaml の相互作用ロジック
  /// </summary>
  public partial class ChildRecordsPane : UserControl, ICardRecordsPane, ITabStopItem
  {
    private readonly UiGlobal _uiGlobal;
    private readonly CardWindow _parentWindow;
    private readonly CardPaneHelper _cardPaneHelper;
    private readonly DataGridHelper _helper;
    private readonly RecordControlParam _recordControlParam;
    /// <summary>
    /// Guards the keyboard-focus handler while Activate moves focus itself, so focusing the grid
    /// from code is not mistaken for Tab navigation arriving from outside.
    /// </summary>
    private readonly NonReentrantBlock _isKeyboardFocusedChangedBlock = new NonReentrantBlock();
    /// <summary>
    /// Layout content waiting for the next UpdateRecords; it is set to null as soon as it is
    /// applied, so each content is applied at most once.
    /// </summary>
    private CardTableLayoutContent _nextTableLayoutContent;
    /// <summary>
    /// Assigned only in UpdateColumns; Table, Band, BandId, edit start and
    /// SetCardTableLayoutContent read it, so UpdateColumns must run before them.
    /// </summary>
    private ViewBand _childViewBand;

    public ContentPane ContentPane { get; }
    public DataStructure.ITable Table => _childViewBand.Table;
    public DataStructure.IBand Band => _childViewBand.Band;
    public DataStructure.BandId BandId => Band.Id;

    public bool HandleTabInItem => true;

    public int Zoom => _helper.ZoomBox.Zoom;

    private MainContainer Main => _uiGlobal.Container<MainContainer>();

    private DataStructure.Permissions.DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

    /// <summary>
    /// Gives the zoom keeper a title naming the card's table; Table must be set before GetZoomTitle
    /// is called.
    /// </summary>
    public class ZoomProperty : IZoomProperty
    {
      public DataStructure.ITable Table { get; set; }

      public string GetZoomTitle()
      {
        return $@"「{Table.Name}」カード内、子レコードの拡大率指定";
      }
    }

    public ChildRecordsPane(UiGlobal uiGlobal, CardWindow parent,
      ContentPane contentPane, CardTableLayoutContent tableLayoutContent,
      bool isLayoutEditing)
    {
      InitializeComponent();
      _uiGlobal = uiGlobal;
      _parentWindow = parent;
      _cardPaneHelper = new CardPaneHelper(uiGlobal, parent, DataGrid);
      ContentPane = contentPane;
      _nextTableLayoutContent = tableLayoutContent;

      // The layout and zoom keepers are looked up by the parent window's table id with the Card
      // window kind, so the zoom is stored per parent table and not per child band.
      var tableLayoutKeeper =
          Main.LayoutKeeper.GetTableDataGridLayout(parent.TableId, LayoutKeeping.TableWindow.Card);
      var zoomProperty = new ZoomProperty {Table = parent.Table};
      var zoomValueKeeper = Main.LayoutKeeper.GetZoomValueKeeper(tableLayoutKeeper, zoomProperty);
      _helper = new DataGridHelper(uiGlobal, DataGrid, parent.Table,
        cell => parent.CellEditing(cell),
        CardRecordsPaneHelper.GetFieldWidthContent(tableLayoutContent), zoomValueKeeper, null, null,
        false, parent.GetViewRootRecord, false, null, isLayoutEditing);
      _helper.FieldControlPopup.FieldHidden += (a, b) => parent.ShowTabFieldHiddenMessage();
      // Records can never be opened from this pane, and "レコード変更" is the caption used when deleting
      // a row is not permitted.
      _recordControlParam = new RecordControlParam
      {
        CanOpenRecordFunc = record => false,
        CanDeleteRecordFunc = CanDeleteRecord,
        GetDeleteRecordCaptionFunc = record => "レコード変更"
      };
      _helper.SetupRecordSelectorPopup(_recordControlParam);

      ControlUtility.SetupDataGrid(DataGrid, DataGridSettingMode.Edit);
      SetFieldLayout(DataGrid.FieldLayoutSettings);
      // In layout editing, rows cannot be deleted or cells edited, and no SortHelper is created,
      // so rows cannot be reordered by dragging.
      if (isLayoutEditing)
      {
        DataGrid.FieldLayoutSettings.AllowDelete = false;
        DataGrid.FieldSettings.AllowEdit = false;
      }
      else
      {
        var sortHelper = new SortHelper(DataGrid, true, false, false, _helper.ZoomBox);
        sortHelper.OrderChanging += SortHelperOrderChanging;
      }
      DataGrid.FieldPositionChanging += DataGridFieldPositionChanging;
      // Both input handlers are wrapped with the parent window's CellChangedBlock, so they do not
      // run while that block is held.
      DataGrid.CellChanged += NonReentrant.Get<CellChangedEventArgs>(DataGridCellChanged, parent.CellChangedBlock);
      DataGrid.PreviewTextInput += NonReentrant.GetTextComposition(DataGridPreviewTextInput, parent.CellChangedBlock);
      DataGrid.EditModeEnding += _helper.EditModeEndingHandler;
      DataGrid.RecordsDeleting += DataGridRecordsDeleting;
      DataGrid.EditModeStarted += DataGridEditModeStarted;
      DataGrid.CellDeactivatingDirect += DataGridCellDeactivating;
      DataGrid.IsKeyboardFocusedChanged += NonReentrant.GetDependencyPropertyChanged(
        DataGridIsKeyboardFocusedChanged, _isKeyboardFocusedChangedBlock);
      DataGrid.PreviewKeyDown += DataGridPreviewKeyDown;
    }

    private static void SetFieldLayout(FieldLayoutSettings fieldLayoutSettings)
    {
      // Columns can be dragged only within their own logical row.
      fieldLayoutSettings.AllowFieldMoving = AllowFieldMoving.WithinLogicalRow;
    }

    private void DataGridFieldPositionChanging(object sender, FieldPositionChangingEventArgs e)
    {
      _cardPaneHelper.CheckFieldPositionChanging(e);
    }

    private void DataGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Tab)
      {
        ProcessTabKeyDown(e, this, DataGrid, _parentWindow);
      }
    }

    /// <summary>
    /// Acts only while the grid element itself has focus, not a cell editor. Plain Tab means
    /// forward and Shift+Tab means backward; any other modifier, such as Ctrl+Tab, leaves the key
    /// unhandled. The key is marked handled and the target item is activated. If the grid still
    /// holds focus afterwards, no cell took it, so moving to the window's next tab stop is queued
    /// on the dispatcher.
    /// </summary>
    internal static void ProcessTabKeyDown(RoutedEventArgs e, ITabStopItem targetItem,
      XamDataGrid dataGrid, CardWindow cardWindow)
    {
      if (dataGrid.IsFocused)
      {
        var modifiers = Keyboard.Modifiers;
        bool? isForward;
        switch (modifiers)
        {
          case ModifierKeys.None:
            isForward = true;
            break;
          case ModifierKeys.Shift:
            isForward = false;
            break;
          default:
            isForward = null;
            break;
        }

        if (!isForward.HasValue)
          return;

        e.SetHandled();
        targetItem.Activate(isForward.Value);
        if (dataGrid.IsFocused)
        {
          dataGrid.Dispatcher.BeginInvoke(() => cardWindow.SetNextFocus(isForward.Value, false));
        }
      }
    }

    private void DataGridIsKeyboardFocusedChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      ProcessTabFocusMoving(DataGrid, _parentWindow);
    }

    /// <summary>
    /// Runs when the grid's keyboard focus changes. If the grid gains focus while Tab is held down,
    /// focus reached it by tabbing, and it is passed on to the next stop, or the previous one with
    /// Shift. The modifiers are read now because the queued callback runs later. Other modifiers do
    /// nothing.
    /// </summary>
    internal static void ProcessTabFocusMoving(XamDataGrid dataGrid, CardWindow cardWindow)
    {
      if (dataGrid.IsKeyboardFocused && Keyboard.IsKeyDown(Key.Tab))
      {
        var modifiers = Keyboard.Modifiers;
        dataGrid.Dispatcher.BeginInvoke(() =>
        {
          switch (modifiers)
          {
            case ModifierKeys.None:
              cardWindow.SetNextFocus(true, false);
              break;
            case ModifierKeys.Shift:
              cardWindow.SetNextFocus(false, false);
              break;
          }
        });
      }
    }

    public void Activate(bool isForward)
    {
      // The guard stops DataGridIsKeyboardFocusedChanged from running while this call focuses the
      // grid and activates a cell.
      using(_isKeyboardFocusedChangedBlock.Guard())
        DataGridHelper.SetFocusAndActivateCell(DataGrid, isForward);
    }

    /// <summary>
    /// Child rows of an unsaved parent record can always be deleted. Otherwise Change permission on
    /// the parent window's table is required.
    /// </summary>
    private bool CanDeleteRecord(Record uiRecord)
    {
      if (_parentWindow.IsNewRecord)
        return true;

      return DbPermissions.IsRecordEditable(EditPermissionType.Change, _parentWindow.TableId);
    }

    /// <summary>
    /// When not initializing, the current layout, including field order, is captured first and
    /// reapplied by the next UpdateRecords once the new columns exist. The data source is cleared
    /// before the columns are rebuilt, and UpdateRecords binds it again.
    /// </summary>
    public void UpdateColumns(ViewBand childViewBand, bool isInitializing)
    {
      _childViewBand = childViewBand;
      ContentPane.Header = childViewBand.Band.Name;
      if (!isInitializing)
      {
        // Initializing以外なら前のコンテンツでセットしておいて提供しておいたコンテンツで上書きする
        _nextTableLayoutContent = GetCardTableLayoutContent(CardTableLayoutContent.HasFieldOrder);
      }
      DataGrid.DataSource = null;
      _helper.FieldManager.SetColumns(DataGrid.FieldLayouts, childViewBand);
    }

    public void SetCardTableLayoutContent(CardTableLayoutContent content, bool explicitInitialize)
    {
      if (content != null)
      {
        content.SetTableLayoutContent(explicitInitialize, _childViewBand.Table, DataGrid, _helper.SortManager,
          _uiGlobal.GlobalSetting);
      }
    }

    public CardTableLayoutContent GetCardTableLayoutContent(bool? hasFieldOrder)
    {
      return new CardTableLayoutContent().GetTableLayoutContent(DataGrid, hasFieldOrder,
        _helper.FieldWidthController, _helper.SortManager, _uiGlobal.GlobalSetting);
    }

    /// <summary>
    /// When the data source is replaced by a different table, the active cell's edit is ended with
    /// its changes discarded. Pending layout content is applied after binding, with
    /// explicitInitialize set to false.
    /// </summary>
    public void UpdateRecords(ViewChildTable childViewTable)
    {
      if (!Equals(DataGrid.DataSource, childViewTable))
        CellDeactivating(DataGrid.ActiveCell, true);
      DataGrid.DataSource = childViewTable;
      if (_nextTableLayoutContent != null)
      {
        var content = _nextTableLayoutContent;
        _nextTableLayoutContent = null;
        SetCardTableLayoutContent(content, false);
      }
    }

    public DataGridFieldWidthController GetFieldWidthController()
    {
      return _helper.FieldWidthController;
    }

    /// <summary>
    /// Ignored while the grid is discarding changes and for cells that cannot be changed.
    /// </summary>
    private void DataGridCellChanged(object sender, CellChangedEventArgs e)
    {
      if (DataGridUtility.IsDiscardRunning(DataGrid))
        return;

      var activeCell = DataGrid.ActiveCell;
      if (!DataGridFieldManager.CanChange(activeCell))
        return;

      CellEditing(e, e.Cell, e.Editor);
    }

    private void DataGridPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      var activeCell = DataGrid.ActiveCell;
      if (!DataGridFieldManager.CanChange(activeCell))
        return;
      if (!DataGridFieldManager.CanInputText(activeCell))
        return;

      CellEditing(e, activeCell);
    }

    /// <summary>
    /// Does nothing unless the parent window's StartEdit accepts the edit. An add-record row is
    /// committed first so the edit lands on a real record. Only the CellChanged path passes an
    /// editor; text input from PreviewTextInput only starts the edit.
    /// </summary>
    private void CellEditing(RoutedEventArgs args, Cell cell, ValueEditor editor = null)
    {
      if (_parentWindow.StartEdit(args, cell))
      {
        var record = cell.Record;
        if (record.IsAddRecord)
        {
          record.RecordManager.CommitAddRecord();
        }

        if (editor != null)
        {
          _helper.ProcessCellChange(editor, cell);
        }
      }
    }

    /// <summary>
    /// Decides whether a dragged row may be reordered, checking three things in order: Change
    /// permission, unless the root record is new; that the band is not sorted ascending or
    /// descending; and that an edit lock can be taken on the root record. The first check that
    /// fails cancels the drag and shows its message.
    /// </summary>
    private void SortHelperOrderChanging(object sender, SortHelperCancelEventArgs e)
    {
      var viewRecord = e.DraggingTarget.Record is DataRecord record ? record.DataItem as IViewRecord : null;
      var viewRootRecord = viewRecord?.ViewRoot;
      if (!viewRootRecord.IsNewRecord
        && !DbPermissions.IsRecordEditable(EditPermissionType.Change, Table.Id))
      {
        e.Cancel = true;
        _uiGlobal.ShowNotPermittedMessage("レコード変更");
        return;
      }

      if (viewRecord.ViewBand.IsSorted)
      {
        e.Cancel = true;
        _uiGlobal.ShowMessage("並び替えを行うには昇順/降順の指定は解除して下さい。", "並び替え");
        return;
      }

      // The lock callback just returns true. A result that is neither a success nor an error
      // cancels the drag without any message.
      var result = viewRootRecord.EditLock(() => true);
      if (!result.IsSuccess)
      {
        e.Cancel = true;
        if (result.IsError)
          _uiGlobal.BeginShowError(result, "並び替え");
        return;
      }
    }

    /// <summary>
    /// Replaces the grid's own prompt with a permission check and a question asked inside EditLock
    /// on the records' common view root record. Selections with no view records are cancelled, and
    /// permission is checked on the first selected record only. Worked example: for 3 rows the text
    /// is "選択した3行を削除しますか？", and for 1 row the number is left out.
    /// </summary>
    private void DataGridRecordsDeleting(object sender, RecordsDeletingEventArgs e)
    {
      var records = DataGridHelper.GetViewRecords(e.Records);
      var count = records.Length;
      if (count == 0)
      {
        e.Cancel = true;
        return;
      }

      var firstRecord = e.Records.FirstOrDefault();
      if (!_recordControlParam.CanDeleteRecord(firstRecord))
      {
        e.Cancel = true;
        var caption = _recordControlParam.GetDeleteRecordCaption(firstRecord);
        _uiGlobal.ShowNotPermittedMessage(caption);
        return;
      }

      e.DisplayPromptMessage = false;
      var msg = "選択した" + (count == 1 ? "" : count.ToString()) + "行を削除しますか？";
      bool Handler()
      {
        return _uiGlobal.ShowMessage(msg, "行削除", MessageBoxButton.YesNo) ==
               MessageBoxResult.Yes;
      }

      // Any result that is not a success cancels the deletion; only error results show a message.
      var result = DataGridHelper.GetCommonViewRootRecord(records).EditLock(Handler);
      if (!result.IsSuccess)
      {
        e.Cancel = true;
        if (result.IsError)
          _uiGlobal.BeginShowError(result, "行削除");
        return;
      }
    }

    /// <summary>
    /// The cell-button context is built from the parent window's root record, not from the child
    /// row being edited.
    /// </summary>
    private void DataGridEditModeStarted(object sender, EditModeStartedEventArgs e)
    {
      var cell = e.Cell;
      var dbField = GetDbField(cell.Field);
      var context = new CellButtonContext(_parentWindow.GetViewRootRecord());
      _helper.StartCellEdit(e.Editor, cell, dbField, _childViewBand.ViewTable, context);
    }

    /// <summary>
    /// Keeps the cell active when its edit cannot be ended.
    /// </summary>
    private void DataGridCellDeactivating(object sender, CellDeactivatingEventArgs e)
    {
      var ret = CellDeactivating(e.Cell);
      if (!ret)
        e.Cancel = true;
    }

    /// <summary>
    /// A null cell has no edit to end and counts as success. With discard set, the edit ends and
    /// its changes are dropped.
    /// </summary>
    private bool CellDeactivating(Cell cell, bool discard = false)
    {
      if (cell == null)
        return true;
      var dbField = GetDbField(cell.Field);
      return _helper.EndCellEdit(dbField, discard);
    }

    private static DataStructure.IField GetDbField(Field uiField)
    {
      return DataGridFieldManager.GetDbField(uiField, true);
    }

    /// <summary>
    /// Ends the edit of the grid's active cell; with no active cell it returns true.
    /// </summary>
    public bool EndEditMode(bool discard = false)
    {
      var cell = DataGrid.ActiveCell;
      if (cell == null)
        return true;
      var dbField = GetDbField(cell.Field);
      return _helper.EndCellEdit(dbField, discard);
    }

    public void DiscardChanges()
    {
      DataGridUtility.EndEditModeAndDiscardChanges(DataGrid);
    }

    public void RefreshCells(IViewRecord viewRecord, DataStructure.FieldId[] fieldIds, bool endEditModeOfTarget)
    {
      var uiRecord = DataGrid.GetRecordFromDataItem(viewRecord, true);
      DataGridController.RefreshCells(uiRecord, fieldIds, endEditModeOfTarget);
    }

    public void RefreshRecords(HashSet<DataStructure.FieldId> fieldIdSet)
    {
      foreach (var uiRecord in DataGrid.Records.OfType<DataRecord>())
        DataGridRefresher.RefreshRecord(uiRecord, fieldIdSet);
    }

    /// <summary>
    /// Activates the pane, then the cell of the given field in the first viewable data record. It
    /// does nothing if there are no records or the field is not shown; fields with no database
    /// field never match.
    /// </summary>
    public void Activate(DataStructure.FieldId fieldId)
    {
      ContentPane.Activate();

      static bool FieldEquals(Field uiField, DataStructure.FieldId fieldId)
      {
        var dbField = DataGridFieldManager.GetDbField(uiField, false);
        if (dbField == null)
          return false;
        return dbField.Id == fieldId;
      }

      var uiRecord = DataGrid.ViewableRecords.OfType<DataRecord>().FirstOrDefault();
      var cell = uiRecord?.Cells.FirstOrDefault(cell => FieldEquals(cell.Field, fieldId));
      if (cell is null)
        return;
      cell.IsActive = true;
    }

    public void SetZoom(int zoom)
    {
      _helper.ZoomBox.SetZoom(zoom);
    }

    public void ShowZoomWindow()
    {
      _helper.ZoomBox.ShowZoomWindow();
    }

    public void JumpRecordTo(RecordPosition position)
    {
      _helper.JumpRecordTo(position);
    }
  }

  /// <summary>
  /// Hands DataGridHelper a clone of the content's field widths. A null content gives the clone of
  /// null.
  /// </summary>
  public static class CardRecordsPaneHelper
  {
    public static DataGridFieldWidthContent GetFieldWidthContent(CardTableLayoutContent content)
    {
      return JsonUtility.SerializingClone(content?.FieldWidth);
    }
  }
}
