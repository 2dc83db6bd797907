/*
 * Shows, in a data grid inside a card, the records of _table that link to the card's current
 * record through _fieldId, which is a TableLink or AutoLink field. The constructor configures a
 * DataGridController and wires grid and controller events, then applies the layout and the linked
 * record through UpdateData. Adding a record, editing the add row, or opening records with an
 * empty id on an AutoLink field first resolves the link value from the parent record through
 * GetCellInfo and ProcessNewAutoLink. That value may come from a context menu the user picks from,
 * and InitializeViewRootRecord then writes it into the new record. CardTabStopItem and
 * RecordsTabStopItem adapt card items and record panes to ITabStopItem for Tab navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataStructure;
using Main.Data;
using Main.LayoutKeeping;
using Main.LayoutKeeping.FieldWidth;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.Managers;
using UiSupporting.Menu;
using UiSupporting.UiUtilities;
using Infragistics.Windows.DockManager;
using RecordEventArgs = UiSupporting.DataGrid.RecordEventArgs;

namespace Main.Card
{
    /// <summary>
    /// LinkRefRecordsPane.xaml の相互作用ロジック
    /// </summary>
    public partial class LinkRefRecordsPane : ILinkRefRecordsPane
    {
        /// <summary>
        /// Supplies the zoom dialog title from the parent and child table names; both properties
        /// must be set before GetZoomTitle is called.
        /// </summary>
        public class ZoomProperty : IZoomProperty
        {
            public ITable Table { get; set; }

            public ITable ParentTable { get; set; }

            public string GetZoomTitle()
            {
                return $@"「{ParentTable.Name}」カード内、「{Table.Name}」レコードの拡大率指定";
            }
        }

        /// <summary>
        /// Held by Activate while it sets focus, so the IsKeyboardFocusedChanged handler wrapped
        /// with this block in the constructor is not run by that programmatic focus move.
        /// </summary>
        readonly NonReentrantBlock _isKeyboardFocusedChangedBlock = new NonReentrantBlock();
        readonly CardWindow _parentWindow;
        readonly UiGlobal _uiGlobal;
        readonly ITable _table;
        readonly FieldId _fieldId;
        readonly CardPaneHelper _cardPaneHelper;
        readonly CardTableLayoutContent _tableLayoutContent;
        /// <summary>
        /// Shared between the grid controller's config and the header menu's expand item, so
        /// toggling the menu changes what the grid expands.
        /// </summary>
        readonly RecordExpansionController _recordExpansionController;

        /// <summary>
        /// IsNewRecord treats a null value here as a new record.
        /// </summary>
        ViewRootRecord _linkedRecord;
        /// <summary>
        /// Set to null by Dispose.
        /// </summary>
        DataGridController _dataGridController;

        public ITable Table => _table;

        public TableId TableId => _table.Id;

        public FieldId FieldId => _fieldId;

        public IBand Band => _table.GetRootBand();

        public ContentPane ContentPane { get; }

        public bool HandleTabInItem => true;

        public int Zoom => Helper.ZoomBox.Zoom;

        DataGridHelper Helper => _dataGridController.Helper;

        MainContainer Main => _uiGlobal.Container<MainContainer>();

        IDatabase Db => _uiGlobal.Db;

        DataStructure.Permissions.DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

        /// <summary>
        /// A null linked record counts as new, which blocks editing and opening related records.
        /// </summary>
        bool IsNewRecord => _linkedRecord?.IsNewRecord ?? true;

        public LinkRefRecordsPane(
            CardWindow parent,
            ContentPane contentPane,
            UiGlobal uiGlobal,
            ITable table,
            FieldId fieldId,
            ViewRootRecord linkedRecord,
            CardTableLayoutContent tableLayoutContent,
            ZoomProperty zoomProperty)
        {
            // Must run first so that DataGrid exists before CardPaneHelper and the controller
            // receive it.
            InitializeComponent();
            _parentWindow = parent;
            _uiGlobal = uiGlobal;
            _table = table;
            _fieldId = fieldId;
            _cardPaneHelper = new CardPaneHelper(uiGlobal, parent, DataGrid);
            _tableLayoutContent = tableLayoutContent;
            _linkedRecord = linkedRecord;
            _recordExpansionController = new RecordExpansionController(table);

            ContentPane = contentPane;

            var isLayoutEditing = parent.IsLayoutEditing;
            var layoutContent = Main.LayoutKeeper.GetTableDataGridLayout(
                table.Id,
                TableWindow.Card,
                parent.TableId);

            // With AutoCommit off, edits stay in the controller until CreateTransactionAsync
            // commits them. Record ordering is off during layout editing, and visible rows come
            // from GetVisibleRecordIds.
            var config = new DataGridController.Config
            {
                AutoCommit = false,
                AutoEditingModeOn = false,
                GetVisibleRecordIdsFunc = GetVisibleRecordIds,
                FieldWidthContent = CardRecordsPaneHelper.GetFieldWidthContent(tableLayoutContent),
                ZoomValueKeeper = Main.LayoutKeeper.GetZoomValueKeeper(layoutContent, zoomProperty),
                RecordOrdering = !isLayoutEditing,
                FailedAction = result => _uiGlobal.ShowError(result),
                RecordExpansionController = _recordExpansionController,
                IsLayoutEditing = isLayoutEditing,
            };

            _dataGridController = new DataGridController(_uiGlobal, DataGrid, _table, config);
            SetFieldLayout(DataGrid.FieldLayoutSettings);

            // During layout editing, rows cannot be deleted or edited, and no header menu or
            // field-hidden notice is attached.
            if (isLayoutEditing)
            {
                DataGrid.FieldLayoutSettings.AllowDelete = false;
                DataGrid.FieldSettings.AllowEdit = false;
            }
            else
            {
                _dataGridController.Helper.AddTableControlPopup(CreateTableHeaderContextMenu);
                _dataGridController.Helper.FieldControlPopup.FieldHidden +=
                    (a, b) => parent.ShowTabFieldHiddenMessage();
            }

            _dataGridController.EditStatusChanged += EditStatusChanged;
            _dataGridController.RecordAdded += RecordAdded;
            _dataGridController.OpenRecords += OpenRecords;
            _dataGridController.SchemaChanged += SchemaChanged;
            _dataGridController.Helper.RecordOrdering += RecordOrdering;

            DataGrid.FieldPositionChanging += DataGridFieldPositionChanging;
            DataGrid.EditModeStarting += DataGridEditModeStarting;
            DataGrid.IsKeyboardFocusedChanged += NonReentrant.GetDependencyPropertyChanged(DataGridIsKeyboardFocusedChanged, _isKeyboardFocusedChangedBlock);
            DataGrid.PreviewKeyDown += DataGridPreviewKeyDown;

            // Applies the layout before the data. UpdateData sees the same record id as the one
            // just stored, so it does not ask for an extra view refresh.
            SetCardTableLayoutContent(tableLayoutContent, false);
            UpdateData(linkedRecord, isLayoutEditing);
        }

        static void SetFieldLayout(FieldLayoutSettings fieldLayoutSettings)
        {
            fieldLayoutSettings.AllowFieldMoving = AllowFieldMoving.WithinLogicalRow;
        }

        void DataGridFieldPositionChanging(object sender, FieldPositionChangingEventArgs e)
        {
            _cardPaneHelper.CheckFieldPositionChanging(e);
        }

        void RecordSelectorLoaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is RecordSelector tag))
            {
                return;
            }

            // The controller is null once Dispose has run, so nothing is set up then.
            _dataGridController?.SetupVisual(tag);
        }

        void CreateTableHeaderContextMenu(ContextMenu menu)
        {
            menu.AddItems(
                MenuMaker.Leaf("階層を展開", ExpandRecordBand, CanExpandRecordBand, IsRecordBandExpanded),
                MenuMaker.Leaf("すべて選択", _dataGridController.SelectAllRecords));
        }

        void ExpandRecordBand()
        {
            // Toggles the default expansion, which the menu item shows as checked through
            // IsRecordBandExpanded.
            _recordExpansionController.SetDefaultExpanded(!_recordExpansionController.IsDefaultExpanded);
        }

        bool CanExpandRecordBand()
        {
            // The table's layer check runs under the database access lock.
            using (Db.BeginAccessLock())
            {
                return _table.HasLayer();
            }
        }

        bool IsRecordBandExpanded() => _recordExpansionController.IsDefaultExpanded;

        void DataGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Tab is passed on, to the shared child-pane handling that moves between tab
            // stops in the card.
            if (e.Key == Key.Tab)
            {
                ChildRecordsPane.ProcessTabKeyDown(e, this, DataGrid, _parentWindow);
            }
        }

        void DataGridIsKeyboardFocusedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ChildRecordsPane.ProcessTabFocusMoving(DataGrid, _parentWindow);
        }

        public void Activate(bool isForward)
        {
            using (_isKeyboardFocusedChangedBlock.Guard())
            {
                DataGridHelper.SetFocusAndActivateCell(DataGrid, isForward);
            }
        }

        void EditStatusChanged(object sender, EventArgs e)
        {
            _parentWindow.UpdateStatus();
        }

        void DataGridEditModeStarting(object sender, EditModeStartingEventArgs e)
        {
            // Linked records cannot be edited while the parent card's record is still unsaved,
            // because there is no id to link to yet.
            if (IsNewRecord)
            {
                e.Cancel = true;
                _uiGlobal.ShowMessage("新規レコードの内容をまず、編集・確定して下さい。");
                return;
            }

            // Editing the add row of an AutoLink field only checks that the parent has a link
            // value. The null action makes ProcessNewAutoLink validate without applying anything.
            if (e.Cell.Record.IsAddRecord)
            {
                var cellInfo = GetCellInfo();
                if (cellInfo.IsAutoLink)
                {
                    if (!ProcessNewAutoLink(cellInfo, null))
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }
        }

        void RecordAdded(object sender, RecordEventArgs e)
        {
            // For AutoLink fields the value may be picked from a menu after this handler returns.
            // When it is picked that way, the view table is refreshed so the already-shown new
            // record reflects the value.
            var cellInfo = GetCellInfo();
            if (cellInfo.IsAutoLink)
            {
                ProcessNewAutoLink(cellInfo, (autoLinkValue, inMenu) =>
                {
                    InitializeViewRootRecord(e.Record, autoLinkValue);
                    if (inMenu)
                    {
                        e.Record.ViewTable.RefreshAll();
                    }
                }, true);
                return;
            }

            // For TableLink fields, or when the field cannot be found, the record is initialised
            // with no auto-link value.
            InitializeViewRootRecord(e.Record, null);
        }

        void InitializeViewRootRecord(ViewRootRecord viewRootRecord, object autoLinkValue)
        {
            using (Db.BeginAccessLock())
            {
                // Writes into the underlying root record under the access lock. A missing field
                // leaves the record untouched.
                var rootRecord = viewRootRecord.GetTargetRootRecord();
                var field = _table.GetRootField(_fieldId);
                if (field == null)
                {
                    return;
                }

                switch (field.DataType)
                {
                    case DataType.TableLink:
                        // A TableLink field points straight at the parent record's id.
                        var recordId = _linkedRecord.RecordId;
                        rootRecord.SetValueAuto(_fieldId, recordId);
                        break;

                    case DataType.AutoLink:
                        // The chosen value, which may be null, goes into the link info's source
                        // field rather than into _fieldId.
                        rootRecord.SetValueAuto(field.LinkInfo.SourceFieldId, autoLinkValue);
                        break;

                    default:
                        // Only TableLink and AutoLink fields can link records here; any other type
                        // throws.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        void OpenRecords(object sender, RecordsEventArgs e)
        {
            if (IsNewRecord)
            {
                _uiGlobal.ShowMessage("関連情報を開く前に、現在の内容をまず、編集・確定して下さい。");
                return;
            }

            // An empty id in the request on an AutoLink field means the cards open only after the
            // link value is resolved, possibly through a menu. If the parent has no value, a
            // message is shown and no card opens.
            if (e.RecordIds.Any(id => id.IsEmpty))
            {
                var cellInfo = GetCellInfo();
                if (cellInfo.IsAutoLink)
                {
                    ProcessNewAutoLink(cellInfo, (autoLinkValue, inMenu) =>
                        { OpenCards(e.Table, e.RecordIds, autoLinkValue); });
                    return;
                }
            }

            OpenCards(e.Table, e.RecordIds, null);
        }

        /// <summary>
        /// The result depends on the cell. With no cell, a message is shown and the method returns
        /// false. With a null action it returns true, so it only validates. With an array of more
        /// than one value, a context menu calls the action with inMenu true when an item is picked,
        /// and the method returns true at once even though nothing is picked yet. Otherwise the
        /// action gets FirstValue with inMenu false; a one-element array [5] passes 5.
        /// </summary>
        bool ProcessNewAutoLink(CellInfo cellInfo, Action<object, bool> action, bool menuNotSelectedMessage = false)
        {
            if (cellInfo.Cell == null)
            {
                var tableName = _table.Name;
                var linkName = cellInfo.LinkField.GetName();
                _uiGlobal.ShowMessage($"「{tableName}」を追加するには、「{linkName}」の入力が必要です。\n（「{tableName}」は「{linkName}」が同じものとリンクします）");
                return false;
            }

            if (action == null)
            {
                return true;
            }

            if (cellInfo.HasMultiValues)
            {
                var array = (Array) cellInfo.Cell;
                bool selected = false;
                var menu = CardOpener.CreateLinkValueSelectContextMenu(
                    cellInfo.LinkField,
                    array,
                    value =>
                    {
                        selected = true;
                        action(value, true);
                    });

                // While text input is active, the menu opens to the right of the focused element,
                // if there is one; otherwise it uses the default placement.
                if (_dataGridController.InTextInput)
                {
                    menu.PlacementTarget = Keyboard.FocusedElement as UIElement;
                    if (menu.PlacementTarget != null)
                    {
                        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
                    }
                }

                // The lambda shares the selected flag, so closing the menu without picking a value
                // shows the notice.
                if (menuNotSelectedMessage)
                {
                    var fieldName = cellInfo.LinkField.GetName();
                    menu.Closed += (a, b) =>
                    {
                        if (!selected)
                        {
                            _uiGlobal.ShowMessage($"このカードの関連情報として追加するには「{fieldName}」を正しく入力して下さい。");
                        }
                    };
                }

                menu.IsOpen = true;
            }
            else
            {
                action(cellInfo.FirstValue, false);
            }

            return true;
        }

        void OpenCards(ITable table, RecordId[] recordIds, object autoLinkValue = null)
        {
            foreach (var recordId in recordIds)
            {
                // Runs once per opened card. Only cards whose record is new get initialised, using
                // this pane's field and the parent record, or the auto-link value.
                Main.CardManager.Open(table, recordId, card =>
                {
                    ViewRootRecord viewRootRecord = card.GetViewRootRecord();
                    if (viewRootRecord.IsNewRecord)
                    {
                        InitializeViewRootRecord(viewRootRecord, autoLinkValue);
                    }
                });
            }
        }

        CellInfo GetCellInfo()
        {
            _parentWindow.ClearLogicalFocusInCardItem();
            using (Db.BeginAccessLock())
            {
                // Filled step by step; the early returns leave LinkField or Cell null. A null
                // Field makes IsAutoLink false, and a null Cell makes ProcessNewAutoLink show its
                // message.
                var result = new CellInfo();
                result.Field = _table.GetRootField(_fieldId);
                result.LinkTable = _linkedRecord.Table;
                if (result.Field == null)
                {
                    return result;
                }

                result.LinkField = result.LinkTable.GetField(result.Field.LinkInfo.LinkFieldId);
                if (result.LinkField == null)
                {
                    return result;
                }

                object cell = _linkedRecord.GetTargetRootRecord().GetCell(result.LinkField.Id, false);
                result.Cell = cell;

                return result;
            }
        }

        class CellInfo
        {
            public IField Field { get; set; }

            public ITable LinkTable { get; set; }

            public IField LinkField { get; set; }

            public object Cell { get; set; }

            public bool IsAutoLink => this.Field?.DataType == DataType.AutoLink;

            /// <summary>
            /// A one-element array counts as a single value, so no menu is shown for it.
            /// </summary>
            public bool HasMultiValues => Cell is Array array && array.Length > 1;

            public object FirstValue => Cell is Array array ? array.GetValue(0) : Cell;
        }

        IList<RecordId> GetVisibleRecordIds()
        {
            // A new parent record has no links yet, so the grid shows no rows.
            if (IsNewRecord)
            {
                return RecordId.EmptyArray;
            }
            else
            {
                return _linkedRecord.GetTargetRootRecord()
                    .GetLinkRefRecordIds(_table.Id, _fieldId, true);
            }
        }

        public void UpdateData(ViewRootRecord record, bool isLayoutEditing)
        {
            // Record ids are compared before the replacement, and only a changed id refreshes the
            // rows.
            var isChanged = _linkedRecord.RecordId != record.RecordId;
            _linkedRecord = record;
            if (_dataGridController != null)
            {
                // Editing is disabled while the parent record is new.
                _dataGridController.CanEdit = !IsNewRecord;
            }

            using (Db.BeginAccessLock())
            {
                var field = _table.GetField(_fieldId);
                // Adding is allowed only for an existing TableLink or AutoLink root field on a
                // table whose records the user may change. Both the grid's add row and the control
                // box's add button follow this flag.
                var canAdd = field != null && (field.DataType == DataType.TableLink || field.DataType == DataType.AutoLink)
                  && field.IsInRoot() && DbPermissions.IsRecordEditable(DataStructure.Permissions.EditPermissionType.Change, _table.Id);
                DataGrid.FieldLayoutSettings.AllowAddNew = canAdd;
                _dataGridController?.Helper.ControlBox.SetAddButtonVisibility(canAdd ? Visibility.Visible : Visibility.Collapsed);
                if (isChanged)
                {
                    _dataGridController?.UpdateViewRecordsAgain();
                }
            }

            // The pane is disabled while the parent record is new, unless layout editing is on;
            // InfoBorder with its notice shows only while the pane is disabled.
            UpdateEnabled(!record.IsNewRecord || isLayoutEditing);
        }

        void UpdateEnabled(bool isEnabled)
        {
            IsEnabled = isEnabled;
            InfoBorder.Visibility = isEnabled ? Visibility.Collapsed : Visibility.Visible;
            InfoTextBlock.Text = $"「{_table.Name}」レコードを追加するには編集を確定して下さい。";
        }

        public void UpdateHeader(bool detail)
        {
            ContentPane.Header = GetHeaderName(detail, _table, _fieldId);
        }

        /// <summary>
        /// Returns the table name, with the field name appended in full-width parentheses when
        /// detail is set and the field exists. For example, table "A" with field "B" gives "A（B）".
        /// InitialLinkRefRecordsPane uses this too.
        /// </summary>
        internal static string GetHeaderName(bool detail, ITable table, FieldId fieldId)
        {
            var result = table.Name;
            if (detail)
            {
                using (table.Db.BeginAccessLock())
                {
                    var field = table.GetField(fieldId);
                    if (field != null)
                    {
                        result += $"（{field.Name}）";
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reports false after Dispose.
        /// </summary>
        public bool HasDataToCommit() => _dataGridController != null && _dataGridController.HasDataToCommit();

        public void LostEditLock() => _dataGridController?.LostEditLock();

        /// <summary>
        /// Can be called more than once, because the controller is nulled after the first call.
        /// </summary>
        public void Dispose()
        {
            if (_dataGridController == null)
            {
                return;
            }

            _dataGridController.EditStatusChanged -= EditStatusChanged;
            _dataGridController.Dispose();
            _dataGridController = null;
        }

        public bool EndEditMode(bool discard = false) => _dataGridController.EndEditMode(discard);

        public async Task UnlockAllAsync()
        {
            await _dataGridController.UnlockAllAsync();
        }

        public async Task CreateTransactionAsync(ITransaction transaction, CommitHelper commitHelper)
        {
            await _dataGridController.CreateTransactionAsync(transaction, commitHelper);
        }

        /// <summary>
        /// Re-applies the layout content given at construction, without explicit initialisation.
        /// </summary>
        void SchemaChanged(object sender, EventArgs e)
        {
            CardTableLayoutContent content = _tableLayoutContent;
            SetCardTableLayoutContent(content, false);
        }

        public void SetCardTableLayoutContent(CardTableLayoutContent content, bool explicitInitialize)
        {
            // A null content is ignored.
            content?.SetTableLayoutContent(explicitInitialize, _table, DataGrid, Helper.SortManager, _uiGlobal.GlobalSetting);
        }

        public CardTableLayoutContent GetCardTableLayoutContent(bool? hasFieldOrder)
        {
            // Builds new content from the grid's current state instead of returning the stored
            // one.
            return new CardTableLayoutContent().GetTableLayoutContent(DataGrid, hasFieldOrder, Helper.FieldWidthController, Helper.SortManager, _uiGlobal.GlobalSetting);
        }

        /// <summary>
        /// Reordering is not done in this pane; the user is only shown a message.
        /// </summary>
        void RecordOrdering(object sender, RecordEventArgs e)
        {
            _uiGlobal.ShowMessage($"「{_table.Name}」レコードを並び替えるには表形式でレコードの並び替えを行って下さい。");
        }

        public DataGridFieldWidthController GetFieldWidthController()
        {
            return Helper.FieldWidthController;
        }

        public DisplayRecords GetDisplayRecords()
        {
            // Record ids in the grid's current view order.
            return new DisplayRecords(Table, _dataGridController.GetViewOrderedRecordIds());
        }

        public void SetZoom(int zoom)
        {
            Helper.ZoomBox.SetZoom(zoom);
        }

        public void ShowZoomWindow()
        {
            Helper.ZoomBox.ShowZoomWindow();
        }

        public void JumpRecordTo(RecordPosition position)
        {
            Helper.JumpRecordTo(position);
        }
    }

    /// <summary>
    /// Lets a card item be a Tab stop. It does not handle Tab itself, and its focus state comes
    /// from the item's editor element.
    /// </summary>
    class CardTabStopItem : ITabStopItem
    {
        readonly Card.Item.CardItem _cardItem;

        public bool HandleTabInItem => false;

        public bool IsKeyboardFocusWithin => _cardItem.EditorElement.IsKeyboardFocusWithin;

        public CardTabStopItem(Card.Item.CardItem cardItem)
        {
            _cardItem = cardItem;
        }

        public void Activate(bool isForward)
        {
            _cardItem.Activate();
        }
    }

    /// <summary>
    /// Lets a records pane be a Tab stop. It forwards activation to the pane, which handles Tab
    /// inside its grid.
    /// </summary>
    class RecordsTabStopItem : ITabStopItem
    {
        readonly ICardRecordsPane _pane;

        public bool HandleTabInItem => true;

        public bool IsKeyboardFocusWithin => _pane.IsKeyboardFocusWithin;

        public RecordsTabStopItem(ICardRecordsPane pane)
        {
            _pane = pane;
        }

        public void Activate(bool isForward)
        {
            _pane.Activate(isForward);
        }
    }
}
