/*
 * Edits the field schema of one table in a window: a tree of bands on the left, a grid of the
 * active band's fields, and a one-row description grid for the active field's type-specific
 * properties. All edits go to a view schema built from the table's schema. Every change first
 * calls BeginEdit, which requests a server edit lock in Normal mode; TableMaking mode skips
 * locking. OK validates, builds and checks a transaction, warns about data loss, then closes.
 * WindowClosed then commits with the lock number or releases the lock, and it signals _closeWaiter
 * so CommitDataAsync can await that outcome. Changes made elsewhere arrive through UpdateUi, which
 * compares age counters to decide what to rebuild.
 */
using Infragistics.Controls.Menus;
using Infragistics.Windows;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors;
using JetBrains.Annotations;
using Main.Data;
using Main.DbHistory;
using Main.FieldDefinition.AutoInput;
using Main.FieldDefinition.Calculation;
using Main.FieldDefinition.TableLink;
using Main.ValueList;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DataStructure;
using DataStructure.Calculation;
using DataStructure.Config;
using DataStructure.Conversion;
using DataStructure.EditLock;
using DataStructure.Permissions;
using UiSupporting;
using UiSupporting.Buttons;
using UiSupporting.Converters;
using UiSupporting.DataGrid;
using UiSupporting.DataGrid.Sort;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;
using UtilitiesLib.Log;
using UtilitiesLib.Tasks;
using WebApiCommon.Db;
using WebApiCommon.ShareSpace;
using UiUtilities = UiSupporting.UiUtilities;

namespace Main.FieldDefinition;

/// <summary>
/// フィールド定義
/// </summary>
public partial class FieldDefinitionWindow : IDataCommittable, IDataEditable
{
    #region Constants

    /// <summary>データ型フィールドの型</summary>
    private static readonly Type FieldDataType = typeof(DataType);

    /// <summary>デバッグログ</summary>
    private static readonly Logger Log = Logger.Get("FieldDefinition");

    #endregion
    #region MagicString

    /// <summary>階層削除</summary>
    private const string DelNodeCaption = "階層削除";
    
    /// <summary>行削除</summary>
    private const string DelRowCaption = "行削除";

    /// <summary>名前変更</summary>
    private const string RenameCaption = "名前変更";

    /// <summary>更新履歴</summary>
    private const string HistoryCaption = "更新履歴";

    /// <summary>新規定義..</summary>
    private const string ValueListAdding = "新規定義...";

    /// <summary>リンク詳細設定</summary>
    private const string LinkCaption = "リンク詳細設定";

    /// <summary>計算式入力</summary>
    private const string FormulaInputCaption = "計算式入力";

    /// <summary>自動入力設定</summary>
    private const string AutoInputSettingCaption = "自動入力設定";

    #endregion
    #region OptionClass

    /// <summary>
    /// オプション
    /// </summary>
    public class Option
    {
        /// <summary>モード</summary>
        public Mode Mode { get; set; }

        /// <summary>入力可能にするデータ型</summary>
        public IList<DataType> SpecifiableDataTypes { get; set; }
    }

    #endregion
    #region Mode

    /// <summary>モード</summary>
    public enum Mode
    {
        Normal,           // 通常
        TableMaking,      // テーブル作成（最初にテーブル作成画面を開き作成ボタンが押された時）
    }

    #endregion
    #region Field
    #region Readonly

    /// <summary>
    /// The title as loaded from XAML, used as the caption for error and prompt dialogs; _namedTitle
    /// prefixes the table name and is restored when the edit lock is lost.
    /// </summary>
    private readonly string _orgTitle;
    private readonly string _namedTitle;
    private readonly UiGlobal _uiGlobal;
    /// <summary>
    /// True when the table id is empty, meaning the table is not stored yet: its schema is used
    /// directly, history is refused, and the transaction adds the table rather than updating a
    /// schema.
    /// </summary>
    private readonly bool _isNewTable;
    private readonly ITable _table;
    private readonly Mode _mode;
    private readonly UiUtilities.WindowTransitionStack? _windowTransitionStack;
    /// <summary>
    /// Reference lookup for the table, built under the access lock in the constructor and refreshed
    /// by UpdateRefTableDictionary with the view schema's self-link fields.
    /// </summary>
    private readonly RefTableDictionary _refTableDictionary;
    /// <summary>
    /// Runs UpdateRefTableDictionary: UpdateUi calls RequestRun after schema changes, and the
    /// formula and auto-input dialogs run inside its Begin scope right after an explicit update.
    /// </summary>
    private readonly PendingActionRunner _refTableDictionaryUpdateRunner;
    private readonly DescriptionCustomManager _descriptionCustomManager;
    /// <summary>
    /// One guard shared by both grids' CellChanged handlers and by the value-list selection
    /// handler, so these handlers do not run inside one another.
    /// </summary>
    private readonly NonReentrantBlock _cellChangedBlock = new();
    
    /// <summary>
    /// Switched on for the whole of CommitDataAsync; while it is on, TreeNodeExitingEditMode stores
    /// its message in _errorMessageInCommitDataAsync instead of showing a box, and CommitDataAsync
    /// returns that text as its error.
    /// </summary>
    private readonly ModeSwitcher _commitDataAsyncMode = new();
    private string? _errorMessageInCommitDataAsync;

    #endregion
    #region Variable

    /// <summary>
    /// Set only by UpdateDataSource; members using the null-forgiving operator on it rely on a
    /// rebuild having happened first.
    /// </summary>
    private DefViewSchema? _viewSchema;
    /// <summary>
    /// Pending target to restore after a rebuild: the band is taken by PopViewBand, the field by
    /// PopViewField when the tree activates that band, and the description cell by PopCell when its
    /// record is initialized.
    /// </summary>
    private ActiveInfo _activeInfo;
    /// <summary>
    /// Tracks the edit lock state (NoEdit, Locking, Locked) and its lock number, which WindowClosed
    /// adds to the transaction or releases.
    /// </summary>
    private readonly EditInfo _editInfo = new();
    /// <summary>
    /// Built and checked in ProcessOk and consumed once in WindowClosed; it stays null when no lock
    /// was taken, so nothing is committed.
    /// </summary>
    private ITransaction? _transaction;
    /// <summary>
    /// Set once OK has finished; from then on UpdateUi ignores changes and WindowClosed commits the
    /// transaction.
    /// </summary>
    private bool _isOk;
    /// <summary>
    /// Set by the Back button so that WindowClosing leaves without asking whether to keep the
    /// changes.
    /// </summary>
    private bool _isBack;
    /// <summary>
    /// Set while an OK chosen from the closing prompt is pending, so that WindowClosing cancels any
    /// close request made before OkAction clears it.
    /// </summary>
    private bool _ignoreClosing;
    /// <summary>
    /// Signaled at the end of WindowClosed, whether or not it committed; CommitDataAsync awaits it.
    /// </summary>
    private readonly StatusWaiter<bool> _closeWaiter = new();

    #endregion
    #region DependencyObject

    private MainContainer Main => _uiGlobal.Container<MainContainer>();

    /// <summary>
    /// The database is always the table's own, so every lock and query here goes to the database of
    /// the edited table.
    /// </summary>
    private IDatabase Db => _table.Db;

    private DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

    #endregion
    #region Property

    /// <summary>
    /// Only valid after UpdateDataSource has created _viewSchema.
    /// </summary>
    private DefViewRootBand RootViewBand => _viewSchema!.RootViewBand;

    public bool IsOk => _isOk;

    public ITable Table => _table;

    #endregion
    #region Event

    /// <summary>
    /// Starts with an empty handler so it can be raised without a null check; WindowClosed raises
    /// it with the new age only after a commit succeeds.
    /// </summary>
    public event EventHandler<TableCommittedEventArgs> Committed = (_, _) => { };

    #endregion
    #endregion
    #region Constructor

    /// <summary>
    /// Sets up titles, state, resources, grid and tree behavior, mode-specific visibility and all
    /// event wiring; data arrives later through UpdateDataSource.
    /// </summary>
    public FieldDefinitionWindow(UiGlobal uiGlobal, ITable table, Option? option = null, UiUtilities.WindowTransitionStack? windowTransitionStack = null)
    {
        // Must run first, because every named control and MainGrid resource used below is created
        // here.
        InitializeComponent();

        // A missing option means Normal mode and no data type restriction, so the full user data
        // type list is offered.
        if (option == null) option = new Option();

        _orgTitle = Title;
        _namedTitle = $"{table.Name} - {_orgTitle}";
        Title = _namedTitle;
        
        _uiGlobal = uiGlobal;
        _isNewTable = table.Id.IsEmpty;
        _table = table;
        _mode = option.Mode;

        _windowTransitionStack = windowTransitionStack;

        // The reference dictionary reads the database, so it is built inside the access lock.
        using (Db.BeginAccessLock())
        {
            _refTableDictionary = new(table);
        }

        this._refTableDictionaryUpdateRunner = new(UpdateRefTableDictionary);
        // The custom description panel receives BeginEdit, the runner's Begin scope and SetActive
        // as callbacks, so its edits take the same lock path and can jump to a field.
        _descriptionCustomManager = new DescriptionCustomManager(uiGlobal, this, DescriptionCustomPanel, BeginEdit, _refTableDictionaryUpdateRunner.Begin, SetActive);

        // Runs after _table is set because the converters and value-list providers reach the
        // database through it.
        InitializeResources(option);

        // Compared with true so that a null stack also hides the Back button.
        if (windowTransitionStack?.CanBack != true) BackButton.Visibility = Visibility.Collapsed;

        UiUtilities.ControlUtility.SetupEditDataTree(BandsDataTree);
        BandsDataTree.SelectionSettings.NodeSelection = TreeSelectionType.Single;

        this.RefTablePane.Setup(uiGlobal);

        UiUtilities.ControlUtility.SetupDataGrid(FieldsDataGrid, UiUtilities.DataGridSettingMode.Edit);

        // Reordering fields counts as an edit and must take the lock first; in TableMaking mode
        // there is no sort helper.
        if (_mode != Mode.TableMaking) new SortHelper(FieldsDataGrid).OrderChanging += FieldsSortHelperOrderChanging;

        UiUtilities.ControlUtility.SetupDataGrid(DescriptionDataGrid, UiUtilities.DataGridSettingMode.Change);
        DataGridUtility.SetNonDecorationCellAreaStyle(DescriptionDataGrid);
        DataGridUtility.SetupCheckEditor(DescriptionDataGrid);
        // The description grid shows one record, the active field, and this setting lays it out
        // horizontally.
        DescriptionDataGrid.ViewSettings.Orientation = Orientation.Horizontal;
        ((DataPresenterBase)DescriptionDataGrid).FieldLayoutSettings.DataRecordSizingMode = DataRecordSizingMode.SizedToContentAndIndividuallySizable;
        ((DataPresenterBase)DescriptionDataGrid).FieldLayoutSettings.RecordSelectorLocation = RecordSelectorLocation.None;
        ((DataPresenterBase)DescriptionDataGrid).FieldSettings.DataItemUpdateTrigger = DataItemUpdateTrigger.OnCellValueChange;
        ((DataPresenterBase)DescriptionDataGrid).FieldSettings.CellWidth = 200;

        // Registers the root and child node layouts before any data is bound.
        SetupTreeLayout(BandsDataTree.GlobalNodeLayouts);

        // TableMaking mode only lets the user fill in the initial fields: band and field
        // add/delete, history, the tree and the table manager are hidden, and the grid refuses new
        // and deleted rows.
        if (_mode == Mode.TableMaking)
        {
            FrameworkElement[] hideControls =
            {
                GroupAddButton,
                GroupDelButton,
                GroupRenameButton,
                FieldAddButton,
                FieldDelButton,
                HistoryButton,
                ShowTreeCheckBox,
                TableManagerButton,
            };
            foreach (var control in hideControls) control.Visibility = Visibility.Collapsed;

            ShowTreeCheckBox.IsChecked = false;
            ((DataPresenterBase)FieldsDataGrid).FieldLayoutSettings.AllowAddNew = false;
            ((DataPresenterBase)FieldsDataGrid).FieldLayoutSettings.AllowDelete = false;
        }
        else
        {
            TableMakingTextBlock.Visibility = Visibility.Collapsed;
        }

        #region リスナ

        // Opens the layer-and-link help page through the shared UI object.
        LayerAndLinkHyperlink.Click += (_, _) =>
        {
            uiGlobal.JumpWebPage("https://www.vendor-site.example/_layer_and_link/");
        };
        // Every node is expanded as soon as it is created, so the whole band hierarchy is visible.
        BandsDataTree.InitializeNode += (_, args) => args.Node.IsExpanded = true;
        BandsDataTree.PreviewKeyDown += TreePreviewKeyDown;
        BandsDataTree.NodeDragDrop += TreeNodeDragDrop;
        BandsDataTree.ActiveNodeChanged += TreeActiveNodeChanged;
        BandsDataTree.NodeEnteringEditMode += TreeNodeEnteringEditMode;
        BandsDataTree.NodeExitingEditMode += TreeNodeExitingEditMode;

        FieldsDataGrid.FieldLayoutInitialized += FieldsDataGridFieldLayoutInitialized;
        // Activating a field row fills the description grid; deactivating clears it, which also
        // unsubscribes from that field's PropertyChanged.
        FieldsDataGrid.RecordActivatedDirect += (_, args) => UpdateDescriptionArea(args.Record);
        FieldsDataGrid.RecordDeactivatingDirect += (_, _) => ClearDescriptionArea();
        FieldsDataGrid.SelectedItemsChanged += FieldsDataGridSelectedItemsChanged;
        // Wrapped with the shared guard so that setting cell values inside the handler does not
        // raise it again.
        FieldsDataGrid.CellChanged += NonReentrant.Get<CellChangedEventArgs>(FieldsDataGridCellChanged, _cellChangedBlock);
        FieldsDataGrid.RecordAdded += FieldsDataGridRecordAdded;
        FieldsDataGrid.RecordsDeleting += FieldsDataGridRecordsDeleting;
        FieldsDataGrid.MouseMove += (_, _) => ShowTooLongTextToolTip(FieldsDataGrid);

        DescriptionDataGrid.FieldLayoutInitialized += (_, _) => { };
        DescriptionDataGrid.InitializeRecordDirect += DescriptionDataGridInitializeRecord;
        DescriptionDataGrid.CellChanged += NonReentrant.Get<CellChangedEventArgs>(DescriptionDataGridCellChanged, _cellChangedBlock);
        DescriptionDataGrid.MouseMove += (_, _) => ShowTooLongTextToolTip(DescriptionDataGrid);

        // Handled once; WindowLoaded detaches itself.
        this.Loaded += WindowLoaded;
        this.Closing += WindowClosing;
        this.Closed += WindowClosed;

        GroupAddButton.Click += GroupAddButtonClick;
        // The button passes true so the view model is changed here; the Delete key passes false
        // and leaves the removal to the tree.
        GroupDelButton.Click += (_, _) => DeleteActiveNode(true);
        // EnterEditMode raises TreeNodeEnteringEditMode, which blocks renaming the root and takes
        // the edit lock.
        GroupRenameButton.Click += (_, _) => BandsDataTree.EnterEditMode(BandsDataTree.ActiveNode!);
        FieldAddButton.Click += FieldAddButtonClick;
        FieldDelButton.Click += FieldDelButtonClick;
        HistoryButton.Click += HistoryButtonClick;
        TableManagerButton.Click += (_, _) => Main.TableManager.OpenManager();

        // Help text explaining that the caption field is used for display, such as card window
        // titles and link cells, and is not a primary key.
        CaptionHelpLink.SetHelp("「代表」とは表示の代表に使われるフィールドです。\nカード形式のウィンドウタイトルやリンクのセル表示などです。\n（あくまで表示用で、RDBにおける主キーではありません）");
        SettingHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.vendor-site.example/_table_def/"));

        // Marks the close as a back navigation so WindowClosing skips the save prompt, then lets
        // the transition stack go back.
        BackButton.Click += (_, _) => { _isBack = true; windowTransitionStack?.Back(); };

        ButtonController.Add(OkButton, OkAction);
        ButtonController.Add(CancelButton, CancelAction);

        // UpdateUi is called with the last age this window has seen whenever data changes
        // elsewhere.
        _uiGlobal.RegisterDataChanged(this, UpdateUi);
        #endregion
    }

    private void WindowLoaded(object sender, RoutedEventArgs e)
    {
        // Detaches itself so this runs only for the first load.
        this.Loaded -= WindowLoaded;
        // A brand-new table in Normal mode starts with the cursor in the name cell of the add row;
        // it is deferred to Loaded priority so the grid has built its records.
        if (_isNewTable && _mode == Mode.Normal)
        {
            this.Dispatcher.BeginInvoke(new Action(StartEditNewRecord), DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// 新規フィールド行でフィールド名入力に入る
    /// </summary>
    private void StartEditNewRecord()
    {
        // CurrentAddRecord is the grid's template row for a new field.
        var dataRecord = ((DataPresenterBase)FieldsDataGrid).RecordManager.CurrentAddRecord;
        StartEditingFieldName(dataRecord);
    }

    /// <summary>
    /// フィールド名入力に入る
    /// </summary>
    private void StartEditingFieldName()
    {
        var dataRecord = ((DataPresenterBase)FieldsDataGrid).ActiveRecord as DataRecord;
        StartEditingFieldName(dataRecord);
    }

    /// <summary>
    /// Activates the name cell of the record and puts the grid into edit mode; a null record does
    /// nothing.
    /// </summary>
    private void StartEditingFieldName(DataRecord? dataRecord)
    {
        if (dataRecord == null) return;
        // The column name is taken from the Name property expression, so it matches the column
        // built by SetupFieldsLayout.
        var fieldName = GetFieldName<string>(a => a.Name);
        dataRecord.Cells[fieldName].IsActive = true;
        DataPresenterCommands.StartEditMode.Execute(null, FieldsDataGrid);
    }

    /// <summary>
    /// 他画面での更新があった時UI更新
    /// </summary>
    private void UpdateUi(long lastAge)
    {
        // After OK the window is closing with a prepared transaction, so outside changes are no
        // longer merged.
        if (_isOk) return;

        using (this.Db.BeginAccessLock())
        {
            // Each block compares lastAge with a current age counter; for example, with lastAge 10
            // and an all-schema age of 12, the block runs, while an age of 10 or less skips it.
            if (lastAge < this.Db.GetAllSchemaAge())
            {
                // Auto-link fields refresh their multi-value state because other tables' schemas
                // may have changed.
                this._viewSchema?.ProcessViewFields(viewField =>
                {
                    if (viewField.DataType == DataType.AutoLink) viewField.UpdateAutoLinkMultiValue();
                });
                this._refTableDictionaryUpdateRunner.RequestRun();
            }

            // A change to this table's own schema either closes the window, when the table was
            // deleted, or rebuilds the view model from the new schema.
            if (lastAge < _table.Schema.Age)
            {
                // 対象テーブルが削除された
                if (_table.IsDeleted)
                {
                    Close();
                    return;
                }

                // 対象テーブルスキーマが変更された
                UpdateDataSource();
            }

            // A newer value-list age refreshes the combo items and the description text of every
            // field in the grid.
            if (lastAge < this.Db.GetAllValueListAge())
            {
                UpdateValueListItemsProvider();
                UpdateFieldsDescription();
            }

            // The reference pane gets the same lastAge and decides on its own what to update.
            RefTablePane.UpdateBody(_table, lastAge);
        }
    }

    private void UpdateRefTableDictionary()
    {
        using (this.Db.BeginAccessLock())
        {
            // With no view schema yet, null is passed on as the self-link field list.
            var selfLinkFields = this._viewSchema?.RootViewBand.GetSelfLinkFields(this._table.Id);
            this._refTableDictionary.Update(selfLinkFields);
        }
    }

    /// <summary>
    /// スキーマからビューモデルを作り直す
    /// </summary>
    private void UpdateDataSource()
    {
        // The tree leaves edit mode before its ItemsSource is replaced.
        BandsDataTree.ExitEditMode(true);

        // Captures the active band, field and description cell so that the rebuild can restore
        // them through the Pop methods.
        _activeInfo = new(BandsDataTree.ActiveDataItem as DefViewBand, ((DataPresenterBase)FieldsDataGrid).ActiveDataItem as DefViewField, ((DataPresenterBase)DescriptionDataGrid).ActiveCell);

        _viewSchema = GetViewSchemaSchema(_table);
        BandsDataTree.ItemsSource = _viewSchema;
        // Falls back to the root band when the remembered band no longer exists in the new schema.
        BandsDataTree.ActiveDataItem = _activeInfo.PopViewBand(_viewSchema) ?? RootViewBand;
    }

    /// <summary>
    /// 説明欄の更新（値リストとか変更されてるかもしれないので）
    /// </summary>
    private void UpdateFieldsDescription()
    {
        // Nothing is done while no band is shown; otherwise each field raises DescriptionChanged
        // to redraw its description text.
        var dataSource = ((DataPresenterBase)FieldsDataGrid).DataSource as DefViewFieldCollection;
        if (dataSource == null) return;
        foreach (var viewField in dataSource) viewField.DescriptionChanged();
    }

    /// <summary>
    /// リソース初期化、データ設定
    /// </summary>
    private void InitializeResources(Option option)
    {
        // コンバーター
        InitializeConverters();
        // 各種項目設定
        InitializeDataTypeItemsProvider(option.SpecifiableDataTypes);
        InitializeDataFormatItemsProvider();
        InitializeInitialKindItemsProvider();
        InitializeAllowManualInputItemsProvider();
        InitializeImeModeItemsProvider();
        InitializeFunctionButtonItemsProvider();
    }

    private void InitializeConverters()
    {
        ((ValueListIdDisplayConverter)MainGrid.Resources["ValueListIdDisplayConverter"])
            .Db = Db;
    }

    /// <summary>
    /// The root and child data type combos share one item list, drawn from the option's data types
    /// or, when null, the standard user data types.
    /// </summary>
    private void InitializeDataTypeItemsProvider(IList<DataType>? specifiableDataTypes)
    {
        var rootProvider = (ComboBoxItemsProvider)MainGrid.Resources["DataTypeItemsRootProvider"];
        var childProvider = (ComboBoxItemsProvider)MainGrid.Resources["DataTypeItemsChildProvider"];
        var items = ItemCreator.CreateItemsFromEnums((specifiableDataTypes ?? DataTypeDefines.UesrDataTypes).Cast<Enum>());
        rootProvider.ItemsSource = items;
        childProvider.ItemsSource = items;
    }

    /// <summary>
    /// Each provider lists only the formats that its data type supports.
    /// </summary>
    private void InitializeDataFormatItemsProvider()
    {
        var shortTextProvider = (ComboBoxItemsProvider)MainGrid.Resources["DataFormatItemsShortTextProvider"];
        var numberProvider = (ComboBoxItemsProvider)MainGrid.Resources["DataFormatItemsNumberProvider"];
        var dateTimeProvider = (ComboBoxItemsProvider)MainGrid.Resources["DataFormatItemsDateTimeProvider"];

        shortTextProvider.ItemsSource = ItemCreator.CreateItemsFromEnums(DataTypeDefines.GetSupportFormats(DataType.ShortText).Cast<Enum>());
        numberProvider.ItemsSource = ItemCreator.CreateItemsFromEnums(DataTypeDefines.GetSupportFormats(DataType.Number).Cast<Enum>());
        dateTimeProvider.ItemsSource = ItemCreator.CreateItemsFromEnums(DataTypeDefines.GetSupportFormats(DataType.DateTime).Cast<Enum>());
    }

    private void InitializeInitialKindItemsProvider()
    {
        var provider = (ComboBoxItemsProvider)MainGrid.Resources["InitialKindItemsDateTimeProvider"];
        provider.ItemsSource = ItemCreator.CreateItemsFromEnums(DataTypeDefines.GetSupportInitialKinds(DataType.DateTime).Cast<Enum>());
    }

    private void InitializeAllowManualInputItemsProvider()
    {
        var provider = (ComboBoxItemsProvider)MainGrid.Resources["AllowManualInputItemsProvider"];
        provider.ItemsSource = ItemCreator.CreateItemsFromEnum(typeof(ManualInputAllowingType));
    }

    private void InitializeImeModeItemsProvider()
    {
        var provider = (ComboBoxItemsProvider)MainGrid.Resources["ImeModeItemsProvider"];
        provider.ItemsSource = ItemCreator.CreateItemsFromEnum(typeof(ImeMode));
    }

    private void InitializeFunctionButtonItemsProvider()
    {
        var provider = (ComboBoxItemsProvider)MainGrid.Resources["FunctionButtonItemsProvider"];
        provider.ItemsSource = ItemCreator.CreateItemsFromEnum(typeof(FunctionButtonType));
    }

    /// <summary>
    /// Only ShortText and Number have value-list providers; called again whenever the value-list
    /// age changes.
    /// </summary>
    private void UpdateValueListItemsProvider()
    {
        var shortTextProvider = (ComboBoxItemsProvider)MainGrid.Resources["ValueListItemsShortTextProvider"];
        var numberProvider = (ComboBoxItemsProvider)MainGrid.Resources["ValueListItemsNumberProvider"];

        shortTextProvider.ItemsSource = GetValueListComboItem(DataType.ShortText);
        numberProvider.ItemsSource = GetValueListComboItem(DataType.Number);
    }

    /// <summary>
    /// Builds an empty entry first (which clears the value list), then every list of the data type,
    /// then the adding entry; for example, two Number lists give four items.
    /// </summary>
    private IEnumerable<ComboBoxDataItem> GetValueListComboItem(DataType dataType)
    {
        var items = new List<ComboBoxDataItem>
        {
            new(ValueListId.Empty,"")
        };
        items.AddRange(Db.GetValueLists(dataType).Select(l => new ComboBoxDataItem(l.Id, l.GetName())));
        // The adding entry's Value is the caption string itself, which
        // ValueListSelectedItemChangedInternal compares against to open the editor.
        items.Add(new(ValueListAdding, ValueListAdding));
        return items;
    }

    private DefViewSchema GetViewSchemaSchema(ITable table)
    {
        using (this.Db.BeginAccessLock())
        {
            // A new table edits its schema directly; an existing one works on the object returned
            // by Schema.Edit(), and the result goes to the view schema with the reference
            // dictionary.
            return new(_isNewTable ? table.Schema : table.Schema.Edit(), this._refTableDictionary);
        }
    }

    /// <summary>
    /// ツリーレイアウトをセットアップ
    /// </summary>
    private static void SetupTreeLayout(GlobalNodeLayoutCollection layouts)
    {
        // The root cannot be dragged, deleted or renamed, but stays a drop target so bands can be
        // moved directly under it.
        layouts.Add(new()
        {
            Key = "RootBandLayout",
            DisplayMemberPath = nameof(DefViewBand.Name),
            TargetTypeName = nameof(DefViewRootBand),
            IsDraggable = false,
            IsDropTarget = true,
            EditingSettings =
            {
                AllowDeletion = false,
                AllowEditing = false,
            },
        });
        // Child bands can be dragged and can receive drops; this layout sets no editing
        // restrictions.
        layouts.Add(new()
        {
            Key = "BandLayout",
            DisplayMemberPath = nameof(DefViewBand.Name),
            TargetTypeName = nameof(DefViewBand),
            IsDraggable = true,
            IsDropTarget = true
        });
    }

    /// <summary>
    /// フィールド一覧テーブルレイアウト
    /// </summary>
    private void SetupFieldsLayout(FieldLayoutCollection fieldLayouts, bool isRoot)
    {
        // Rebuilt on every band activation: the caption checkbox column exists only for the root
        // band, followed by name, data type and description.
        fieldLayouts.Clear();

        FieldLayout fieldLayout = new();
        FieldCollection fields = fieldLayout.Fields;
        if (isRoot) fields.Add(CreateField<bool>(a => a.IsCaption, "CaptionFieldStyle"));

        fields.Add(CreateField<string>(a => a.Name));
        fields.Add(SetupDataTypeField(CreateField<DataType>(a => a.DataType), isRoot));
        fields.Add(CreateField<string>(a => a.Description));
        fieldLayouts.Add(fieldLayout);
    }

    /// <summary>
    /// データ型フィールドの型とスタイルを設定する
    /// </summary>
    private Field SetupDataTypeField(Field field, bool isRoot)
    {
        // Setting the column type to the DataType type lets FieldsDataGridCellChanged recognize
        // the data type column by its Field.DataType.
        field.DataType = FieldDataType;
        // Root and child bands use different data type editor styles, matching the root and child
        // item providers.
        field.Settings.EditorStyle = (Style)(isRoot ? MainGrid.Resources["DataTypeFieldRootStyle"] : MainGrid.Resources["DataTypeFieldChildStyle"]);
        return field;
    }

    /// <summary>
    /// Normalizes a field before it is shown: a format its type does not support becomes the first
    /// supported one, and a value list that is deleted or of another type is removed.
    /// </summary>
    private void SetupViewField(DefViewField viewField)
    {
        // 当フィールドの型で設定可能な書式にしておく
        var formats = DataTypeDefines.GetSupportFormats(viewField.DataType);
        // For example, after changing a field from Number to ShortText, a number format is not in
        // the ShortText list and is replaced with formats[0].
        if (!formats.Contains(viewField.DataFormat)) viewField.DataFormat = formats[0];

        // 削除済みや型の合わない値リストは解除
        ValueListId valueListId = viewField.ValueList;
        if (!valueListId.IsEmpty)
        {
            // The value list is looked up under the access lock because its state comes from the
            // database.
            using (Db.BeginAccessLock())
            {
                var valueList = Db.GetValueList(valueListId);
                if (valueList.IsDeleted || valueList.Data.DataType != viewField.DataType) viewField.ValueList = ValueListId.Empty;
            }
        }
    }

    /// <summary>
    /// 説明欄テーブルレイアウト
    /// </summary>
    private void SetupDescriptionLayout(FieldLayoutCollection fieldLayouts, DefViewField viewField)
    {
        // Only properties in the data type's property set get a column, always in this fixed
        // order; style names are built from the type, such as DataFormatFieldNumberStyle, and must
        // exist in MainGrid's resources.
        FieldLayout fieldLayout = new();
        FieldCollection fields = fieldLayout.Fields;
        DataType dataType = viewField.DataType;
        var propertySet = DefViewField.GetPropertySet(dataType);
        if (propertySet.Contains(DefViewField.Property.DataFormat))
        {
            string styleName = $"DataFormatField{dataType}Style";
            fields.Add(CreateField(DefViewField.Property.DataFormat, styleName));
        }

        // Link, auto-link, formula and auto-input columns get the dialog style, whose button is
        // handled by DialogTextButtonClick.
        if (propertySet.Contains(DefViewField.Property.TableLinkSetting)) fields.Add(AddDialogTextStyle(CreateField(DefViewField.Property.TableLinkSetting)));
        if (propertySet.Contains(DefViewField.Property.AutoLinkSetting)) fields.Add(AddDialogTextStyle(CreateField(DefViewField.Property.AutoLinkSetting)));
        if (propertySet.Contains(DefViewField.Property.CalculationFormula)) fields.Add(AddDialogTextStyle(CreateField(DefViewField.Property.CalculationFormula)));
        if (propertySet.Contains(DefViewField.Property.MultiValue)) fields.Add(CreateField(DefViewField.Property.MultiValue));
        if (propertySet.Contains(DefViewField.Property.IsNotEmpty)) fields.Add(CreateField(DefViewField.Property.IsNotEmpty));
        if (propertySet.Contains(DefViewField.Property.IsUniq)) fields.Add(CreateField(DefViewField.Property.IsUniq));
        // The value-list column's style name also depends on the type, for example
        // ValueListShortTextStyle.
        if (propertySet.Contains(DefViewField.Property.ValueList)) fields.Add(AddValueListStyle(CreateField(DefViewField.Property.ValueList), dataType));
        if (propertySet.Contains(DefViewField.Property.AutoInputSetting)) fields.Add(AddDialogTextStyle(CreateField(DefViewField.Property.AutoInputSetting)));
        if (propertySet.Contains(DefViewField.Property.AllowManualInput)) fields.Add(CreateField(DefViewField.Property.AllowManualInput, "AllowManualInputFieldStyle"));
        if (propertySet.Contains(DefViewField.Property.ImeMode)) fields.Add(CreateField(DefViewField.Property.ImeMode, "ImeModeFieldStyle"));
        if (propertySet.Contains(DefViewField.Property.FunctionButton)) fields.Add(CreateField(DefViewField.Property.FunctionButton, "FunctionButtonFieldStyle"));

        fieldLayouts.Add(fieldLayout);
    }

    /// <summary>
    /// フィールド作る
    /// </summary>
    private Field CreateField(DefViewField.Property property, string? styleName = null)
    {
        // The property enum name is used as the column name, so it must match a DefViewField
        // property name to bind.
        string fieldName = property.ToString();
        return CreateField(fieldName, styleName);
    }

    /// <summary>
    /// フィールド作る
    /// </summary>
    private Field CreateField<T>(Expression<Func<DefViewField, T>> e, string? styleName = null)
    {
        // The column name comes from the property in the expression, via
        // DefViewField.GetPropertyName.
        string fieldName = GetFieldName(e);
        return CreateField(fieldName, styleName);
    }

    private Field CreateField(string name, string? styleName)
    {
        // Without a style name the column keeps the grid's default editor.
        Field field = new(name);
        if (styleName != null) AddStyle(field, styleName);
        return field;
    }

    private static string GetFieldName<T>(Expression<Func<DefViewField, T>> e) => DefViewField.GetPropertyName(e);
    
    /// <summary>
    /// 参照ボタン添付
    /// </summary>
    private Field AddDialogTextStyle(Field field) => AddStyle(field, "DialogTextStyle");

    /// <summary>
    /// 値リストコンテンツ作成
    /// </summary>
    private Field AddValueListStyle(Field field, DataType dataType)
    {
        // Value-list columns use a text editor type, with the look and the combo supplied by the
        // type-specific style.
        field.EditorType = typeof(XamTextEditor);
        string styleName = $"ValueList{dataType}Style";
        return AddStyle(field, styleName);
    }

    /// <summary>
    /// スタイルを付ける
    /// </summary>
    private Field AddStyle(Field field, string styleName)
    {
        // The style is looked up by key in MainGrid's resources and cast to Style.
        field.Settings.EditorStyle = (Style)MainGrid.Resources[styleName];
        return field;
    }

    /// <summary>
    /// 設定ダイアログ起動
    /// </summary>
    private void DialogTextButtonClick(object sender, RoutedEventArgs e)
    {
        // Finds the cell that owns the clicked button; the runtime type of the cell value picks
        // which settings dialog to open.
        var valuePresenter = Utilities.GetAncestorFromType(e.Source as DependencyObject, typeof(CellValuePresenter), true) as CellValuePresenter;
        if (valuePresenter == null) return;

        object value = valuePresenter.Value;

        var autoLinkSetting = value as AutoLinkSetting;
        if (autoLinkSetting != null)
        {
            // The schema is validated and written to the data structure before the dialog opens,
            // so the dialog sees current fields; a failed check stops here.
            if (!PrepareRefFields(LinkCaption)) return;

            // The dialog gets the setting object from the cell; when it ends with OK and the lock
            // is granted, that same object is written back to the cell.
            var autoLinkSettingWindow = new AutoLinkSettingWindow(_uiGlobal, autoLinkSetting, _viewSchema!)
            {
                Owner = this,
            };
            autoLinkSettingWindow.ShowDialog();
            if (autoLinkSettingWindow.IsOk)
                if (BeginEdit()) valuePresenter.Value = autoLinkSetting;
            return;
        }

        var tableLinkSetting = value as TableLinkSetting;
        if (tableLinkSetting != null)
        {
            if (!PrepareRefFields(LinkCaption)) return;

            var tableLinkSettingWindow = new TableLinkSettingWindow(_uiGlobal, tableLinkSetting, _viewSchema!)
            {
                Owner = this,
            };
            tableLinkSettingWindow.ShowDialog();
            if (tableLinkSettingWindow.IsOk)
                if (BeginEdit()) valuePresenter.Value = tableLinkSetting;
            return;
        }

        var formulaSetting = value as FormulaSetting;
        if (formulaSetting != null)
        {
            if (!PrepareRefFields(FormulaInputCaption)) return;
            // Formula and auto-input dialogs get a freshly updated reference dictionary and run
            // inside the runner's Begin scope.
            UpdateRefTableDictionary();
            using (_refTableDictionaryUpdateRunner.Begin())
            {
                var formulaInputWindow = new FormulaInputWindow(_uiGlobal, formulaSetting)
                {
                    Owner = this
                };
                formulaInputWindow.ShowDialog();
                if (formulaInputWindow.IsOk)
                    if (BeginEdit()) valuePresenter.Value = formulaSetting;
            }

            return;
        }

        var autoInputSetting = value as AutoInputSetting;
        if (autoInputSetting != null)
        {
            // Auto-input needs a link target, so an invalid link shows a message and no dialog.
            if (autoInputSetting.IsInvalidLink)
            {
                _uiGlobal.ShowMessage("リンク先のテーブルが設定されていません。ダイレクトリンク設定を行って下さい。", AutoInputSettingCaption);
                return;
            }

            if (!PrepareRefFields(AutoInputSettingCaption)) return;
            UpdateRefTableDictionary();
            using (_refTableDictionaryUpdateRunner.Begin())
            {
                var autoInputSettingWindow = new AutoInputSettingWindow(_uiGlobal, autoInputSetting)
                {
                    Owner = this
                };
                autoInputSettingWindow.ShowDialog();
                if (autoInputSettingWindow.IsOk)
                    if (BeginEdit()) valuePresenter.Value = autoInputSetting;
            }
        }
    }

    /// <summary>
    /// 参照情報更新
    /// </summary>
    private bool PrepareRefFields(string caption)
    {
        // Runs the schema check with a Checker(true); on error it shows the message under the
        // given caption, jumps to the faulty place and returns false.
        Checker checker = new(true);
        CheckError? error = _viewSchema!.Check(checker);
        if (error != null)
        {
            _uiGlobal.ShowMessage(error.Message, caption);
            SetActive(error.GetActiveInfo());
            return false;
        }

        // Only a passing check writes the view schema into the data structure, here with false.
        _viewSchema.UpdateDataStructure(false);
        return true;
    }

    /// <summary>
    /// 選択行削除
    /// </summary>
    private void TreePreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete) return;
        // Marks the key handled only when DeleteActiveNode returns true; otherwise the tree
        // processes the Delete key itself.
        if (DeleteActiveNode(false)) e.Handled = true;
    }

    /// <summary>
    /// Shows a tooltip for the cell under the mouse when its text does not fit.
    /// </summary>
    private void ShowTooLongTextToolTip(XamDataGrid? dateGrid)
    {
        DataGridHelper.ShowTooLongTextToolTip(DataGridHelper.GetMouseOverCellValuePresenter(dateGrid));
    }

    /// <summary>
    /// 階層削除
    /// </summary>
    private bool DeleteActiveNode(bool updateViewModel)
    {
        // Returns true when the action was handled here; the root band can never be deleted, so a
        // message is shown and the key is swallowed.
        if (BandsDataTree.ActiveDataItem is DefViewRootBand)
        {
            _uiGlobal.ShowMessage("最上位の階層は削除出来ません。", DelNodeCaption);
            return true;
        }

        var node = BandsDataTree.ActiveNode;
        // Applies only when a node is active and not being renamed; during a rename the method
        // returns false and Delete acts on the text.
        if (node?.IsEditing == false)
        {
            // Answering No or failing to get the lock still returns true, so the key is consumed
            // and nothing is deleted.
            if (_uiGlobal.ShowMessage("選択した階層を削除しますか？", DelNodeCaption, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return true;
            if (!BeginEdit()) return true;

            if (updateViewModel)
            {
                var viewBand = node.Data as DefViewBand;
                // DeleteNode returns the band to activate next; when it returns null no
                // notification or reactivation follows.
                var newActiveBand = RootViewBand.DeleteNode(viewBand);
                if (newActiveBand != null)
                {
                    this._viewSchema!.NotifyCollectionChanged();
                    BeginInvokeActivateTreeData(newActiveBand);
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// D&D終了
    /// </summary>
    private void TreeNodeDragDrop(object? sender, TreeDropEventArgs e)
    {
        // Without the lock the drop cannot stand, so the view is rebuilt from the schema after the
        // drop finishes, undoing the move.
        if (BeginEdit() == false)
        {
            Action action = UpdateDataSource;
            Dispatcher.BeginInvoke(action);
            return;
        }

        var node = BandsDataTree.ActiveNode;
        if (node == null) return;

        var activeData = node.Data as DefViewBand;
        // Reactivates the dropped band once the tree has rebound.
        BeginInvokeActivateTreeData(activeData);
    }

    // 階層のバインディング更新後にアクティブ化されるよう少し遅延させて設定する
    private void BeginInvokeActivateTreeData(DefViewBand? activeData)
    {
        Action action = () =>
        {
            // Looks up the tree node for the band; if none is found yet nothing is activated.
            var getNode = BandsDataTree.GetNodesFromItems(new object?[]{activeData}, true);
            var node = getNode.FirstOrDefault();
            if (node == null) return;

            node.IsActive = true;
        };
        Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// ツリーのアクティブ階層が変更
    /// </summary>
    private void TreeActiveNodeChanged(object sender, ActiveNodeChangedEventArgs e)
    {
        // Clears the description and detaches the field data source before the layout is swapped
        // for the new band.
        ClearDescriptionArea();
        ((DataPresenterBase)FieldsDataGrid).DataSource = null;

        var node = e.NewActiveTreeNode;
        if (node == null) return;
        node.IsActive = true;
        node.IsSelected = true;

        // Field columns depend on whether the band is the root, so the layout is rebuilt before
        // binding the band's fields.
        var viewBand = GetViewBand(node);
        // フィールド一覧表
        SetupFieldsLayout(((DataPresenterBase)FieldsDataGrid).FieldLayouts, viewBand.IsRoot);
        // データ内容
        ((DataPresenterBase)FieldsDataGrid).DataSource = viewBand.FieldCollection;
        // Takes the pending field from _activeInfo; a missing or new field is handled by
        // ProcessNewField and ends here.
        DefViewField? viewField = _activeInfo.PopViewField(viewBand);
        if (ProcessNewField(viewField)) return;
        SetActiveItem(FieldsDataGrid, viewField);
        // The name cell is put into edit mode only when the activation asked for it.
        ProcessFieldNameCell(_activeInfo.ShouldStartEditingFieldName);
    }

    /// <summary>
    /// ツリーの編集開始
    /// </summary>
    private void TreeNodeEnteringEditMode(object sender, BeginEditingNodeEventArgs e)
    {
        // The root band cannot be renamed; the edit is cancelled with a message.
        if (GetViewBand(e.Node).IsRoot)
        {
            e.Cancel = true;
            _uiGlobal.ShowMessage("最上位の階層の名前は変更出来ません。", RenameCaption);
            return;
        }

        // Renaming counts as an edit, so the edit is cancelled when the lock cannot be taken.
        if (BeginEdit() == false)
        {
            e.Cancel = true;
            return;
        }
    }

    private void TreeNodeExitingEditMode(object sender, TreeExitEditingEventArgs e)
    {
        // An empty band name is rejected and the node stays in edit mode; during CommitDataAsync
        // the message is kept for its error result instead of being shown.
        if (string.IsNullOrEmpty(e.NewValue as string))
        {
            var message = SchemaErrorException.GetErrorMessage(SchemaErrorType.EmptyFieldName);
            if (_commitDataAsyncMode.IsOn)
            {
                _errorMessageInCommitDataAsync = message;
            }
            else
            {
                _uiGlobal.ShowMessage(message);
            }
            e.Cancel = true;
        }
    }

    private void FieldsDataGridFieldLayoutInitialized(object? sender, FieldLayoutInitializedEventArgs e)
    {
        // The caption column, present only in root layouts, is sized to its content, and the
        // description column takes the remaining width.
        DataGridFieldSet<DefViewField> fieldSet = new(e.FieldLayout!);
        Field? field = fieldSet.GetField(a => a.IsCaption);
        field?.PerformAutoSize();

        fieldSet.GetField(a => a.Description).Width = new FieldLength(1, FieldLengthUnitType.Star);
    }

    /// <summary>
    /// ノードからDefViewBand取得
    /// </summary>
    private static DefViewBand? GetViewBand(XamDataTreeNode node) => node.Data as DefViewBand;

    /// <summary>
    /// フィールド一覧行選択が変更
    /// </summary>
    private void FieldsDataGridSelectedItemsChanged(object sender, SelectedItemsChangedEventArgs e)
    {
        // Several selected rows cannot share one description, so the area is hidden.
        if (IsMultiRowSelected()) ClearDescriptionArea();
    }

    /// <summary>
    /// 説明領域更新
    /// </summary>
    private void UpdateDescriptionArea(Record record)
    {
        // Clearing first also detaches PropertyChanged from the previous field, which
        // ClearDescriptionArea finds through the old data source.
        ClearDescriptionArea();

        var viewField = GetViewField(record);
        if (viewField == null) return;

        // The field is normalized before its layout and data source are built.
        SetupViewField(viewField);
        SetupDescriptionLayout(((DataPresenterBase)DescriptionDataGrid).FieldLayouts, viewField);

        ((DataPresenterBase)DescriptionDataGrid).DataSource = new DefViewField[] {viewField};
        DescriptionAreaGrid.Visibility = Visibility.Visible;

        // Subscribed here and removed in ClearDescriptionArea, so only the shown field is
        // observed.
        viewField.PropertyChanged += ViewFieldPropertyChanged;

        UpdateDescriptionCustomPanel(viewField);
    }

    private void ViewFieldPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any property change clears the schema's resolved calculation state before the custom
        // panel is refreshed.
        DataStructure.SchemaExtensions.ClearCalculationPropertyResolved(_viewSchema!.Schema);

        var viewField = GetCurrentViewField();
        UpdateDescriptionCustomPanel(viewField);
    }

    private DefViewField? GetCurrentViewField()
    {
        // Returns null when the description grid is empty or bound to something else.
        if (((DataPresenterBase)DescriptionDataGrid).DataSource is not DefViewField[] viewFields) return null;
        return viewFields.FirstOrDefault();
    }

    /// <summary>
    /// 複数行選択中？
    /// </summary>
    private bool IsMultiRowSelected()
    {
        // True for two or more selected rows; a single row or none gives false.
        return 1 < ((DataPresenterBase)FieldsDataGrid).SelectedItems.Records.Count;
    }

    /// <summary>
    /// 説明領域クリア
    /// </summary>
    private void ClearDescriptionArea()
    {
        // Must run before DataSource is cleared, because the field to unsubscribe is found through
        // it.
        var viewField = GetCurrentViewField();
        if (viewField != null) viewField.PropertyChanged -= ViewFieldPropertyChanged;

        DescriptionAreaGrid.Visibility = Visibility.Hidden;
        ((DataPresenterBase)DescriptionDataGrid).FieldLayouts.Clear();
        ((DataPresenterBase)DescriptionDataGrid).DataSource = null;
    }

    /// <summary>
    /// Changes made while a discard is in progress are ignored; otherwise a failed lock discards
    /// the change and returns the cell to editing.
    /// </summary>
    private void FieldsDataGridCellChanged(object? sender, CellChangedEventArgs e)
    {
        if (DataGridUtility.IsDiscardRunning(FieldsDataGrid)) return;
        
        if (!BeginEdit())
        {
            DiscardChanges(e, FieldsDataGrid);
            return;
        }

        var cell = e.Cell;
        var record = cell.Record;
        // The first change in the add row commits it, so it becomes a real field in the band.
        if (record.IsAddRecord) record.RecordManager.CommitAddRecord();
        // Checkbox and data type cells take the editor value at once instead of waiting for the
        // edit to end.
        if (cell.Field.DataType == typeof(bool))
        {
            cell.Value = e.Editor!.Value;
            return;
        }

        if (cell.Field.DataType == FieldDataType)
        {
            cell.Value = e.Editor!.Value;
            // A data type change changes which properties apply, so the description area is
            // rebuilt for the row.
            UpdateDescriptionArea(record);
        }
    }

    private void DescriptionDataGridInitializeRecord(object? sender, InitializeRecordEventArgs e)
    {
        // When a description record is built, the pending cell from _activeInfo is activated after
        // a dispatcher turn and the description is shown.
        if (e.Record is not DataRecord record) return;
        var cell = _activeInfo.PopCell(record.Cells);
        if (cell != null)
        {
            ShowDescriptionCheckBox.IsChecked = true;
            Action action = () => { DescriptionDataGrid.ActiveCell = cell; };
            Dispatcher.BeginInvoke(action);
        }
    }
    
    private void DescriptionDataGridCellChanged(object? sender, CellChangedEventArgs e)
    {
        // Description edits only need the lock; without it the change is discarded.
        if (DataGridUtility.IsDiscardRunning(DescriptionDataGrid)) return;

        if (BeginEdit() == false)
        {
            DiscardChanges(e, DescriptionDataGrid);
        }
    }

    private void UpdateDescriptionCustomPanel(DefViewField? viewField)
    {
        this._descriptionCustomManager.UpdatePanel(viewField);
    }

    /// <summary>
    /// 変更破棄
    /// </summary>
    private static void DiscardChanges(CellChangedEventArgs args, XamDataGrid? dataGrid)
    {
        // Marks the change handled, ends editing with the change dropped, resyncs the combo
        // display and restarts edit mode.
        args.SetHandled();
        DataGridUtility.EndEditModeAndDiscardChanges(dataGrid);

        RefreshEditor(args.Editor!);

        // セル選択解除してることがあるのでフォーカス喪失前に再入力させる
        DataPresenterCommands.StartEditMode.Execute(null, dataGrid);
    }

    /// <summary>
    /// エディターの表示がエラー値のままコミット前に戻らないことがあるようなので更新
    /// </summary>
    private static void RefreshEditor(ValueEditor editor)
    {
        // Only combo editors need a resync: the item whose Value equals the editor value becomes
        // the selected item and index.
        if (editor is not XamComboEditor comboEditor) return;

        var itemsProvider = comboEditor.ItemsProvider;
        if (itemsProvider == null) return;

        var value = comboEditor.Value;

        var items = itemsProvider.Items;
        if (items == null) return;

        for (int i = 0, count = items.Count; i < count; i++)
        {
            var item = items[i] as ComboBoxDataItem;
            if (!Equals (item.Value, value)) continue;
            comboEditor.SelectedItem = item;
            comboEditor.SelectedIndex = i;
        }
    }

    private static DefViewField? GetViewField(Record record)
    {
        // Returns null for non-data rows and for rows not bound to a DefViewField.
        if (!record.IsDataRecord) return null;

        return ((DataRecord) record).DataItem as DefViewField;
    }

    private void FieldsDataGridRecordAdded(object? sender, RecordAddedEventArgs e)
    {
        // A new root field that can be a caption becomes the caption when no field in the band is
        // one; for example, the first field added to an empty root.
        var viewField = GetViewField(e.Record)!;
        var viewBand = viewField.ViewBand;
        if (viewBand.IsRoot && viewField.CanBeCaption)
        {
            var fieldCollection = viewBand.FieldCollection;
            if (!fieldCollection.Any(f => f.IsCaption)) viewField.IsCaption = true;
        }

        UpdateDescriptionArea(e.Record);
    }

    private void FieldsDataGridRecordsDeleting(object sender, RecordsDeletingEventArgs e)
    {
        // An empty deletion is cancelled; the prompt shows the count only for several rows, for
        // example three rows are named with 3 and a single row without a number.
        int count = e.Records.Count;
        if (count == 0)
        {
            e.Cancel = true;
            return;
        }

        // The grid's own prompt is turned off in favor of this one.
        e.DisplayPromptMessage = false;
        string message = $"選択した{(count == 1 ? "" : count.ToString())}行を削除しますか？";
        if (_uiGlobal.ShowMessage(message, DelRowCaption, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            e.Cancel = true;
        // The deletion is also cancelled when the edit lock cannot be taken.
        if (!BeginEdit()) e.Cancel = true;
    }

    private void FieldsSortHelperOrderChanging(object? sender, SortHelperCancelEventArgs e)
    {
        // Reordering fields is cancelled when the edit lock cannot be taken.
        if (!BeginEdit()) e.Cancel = true;
    }

    /// <summary>
    /// 階層追加
    /// </summary>
    private void GroupAddButtonClick(object sender, RoutedEventArgs e)
    {
        // Adding a band needs the lock and an active band, which becomes the parent.
        if (!BeginEdit()) return;

        if (!(BandsDataTree.ActiveDataItem is DefViewBand viewBand)) return;
        // The tree is made visible so the new band can be seen.
        ShowTreeCheckBox.IsChecked = true;
        // The band object is created by the table under the access lock and gets a new name chosen
        // by the parent band.
        var band = CreateBand();
        band.Name = viewBand.GetNewName();
        DefViewBand newViewBand = new(band, _viewSchema!);
        viewBand.Nodes.Add(newViewBand);
        // The view schema is notified before activation so the tree has a node for the new band.
        this._viewSchema!.NotifyCollectionChanged();
        BandsDataTree.ActiveDataItem = newViewBand;
        var activeNode = BandsDataTree.ActiveNode;
        // Renaming starts at once; for deeper levels it is started again at Loaded priority.
        Action action = () => BandsDataTree.EnterEditMode(activeNode!);
        action();
        if (activeNode!.Manager.Level > 1) Dispatcher.BeginInvoke(action, DispatcherPriority.Loaded);
    }

    private IBand CreateBand()
    {
        using (this.Db.BeginAccessLock())
        {
            return _table.CreateBand();
        }
    }

    /// <summary>
    /// 値リストエディットボタンクリック
    /// </summary>
    private void ValueListEditButtonClick(object sender, RoutedEventArgs e)
    {
        // Opens the editor for the field's current value list; an empty id opens it as a new list.
        var viewField = GetCurrentViewField();
        if (viewField == null) return;
        ValueListId valueListId = viewField.ValueList;
        OpenValueListEditorWindow(valueListId, viewField.DataType, viewField);
    }

    private void ValueListSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Runs inside the shared guard so that resetting the combo selection does not trigger the
        // cell-changed handlers.
        _cellChangedBlock.Run(() => ValueListSelectedItemChangedInternal(sender, e));
    }
    
    /// <summary>
    /// 値リスト選択肢変更（新規定義を選択した時に編集画面を開く処理を入れている）
    /// </summary>
    private void ValueListSelectedItemChangedInternal(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        var newItem = e.NewValue as ComboBoxDataItem;
        if (newItem == null) return;
        // Only the adding entry is handled; choosing a real list or the empty entry goes through
        // normal cell editing.
        if (!ValueListAdding.Equals(newItem.Value)) return;

        var comboEditor = (XamComboEditor) sender;
        // The selection is put back to the old value, so the adding entry never stays selected.
        comboEditor.SelectedItem = e.OldValue;

        // With no edit started yet, no editor is opened.
        if (_editInfo.IsNoEdit) return;

        var viewField = GetCurrentViewField();
        if (viewField == null) return;
        OpenValueListEditorWindow(ValueListId.Empty, viewField.DataType, viewField);
    }

    /// <summary>
    /// 値リストを開く
    /// </summary>
    private void OpenValueListEditorWindow(ValueListId valueListId, DataType dataType, DefViewField viewField)
    {
        // An empty id means a new list and needs add permission; any other id needs update
        // permission for that list.
        if (valueListId.IsEmpty)
        {
            if (!DbPermissions.CanAddValueList())
            {
                _uiGlobal.ShowNotPermittedMessage("値リスト追加");
                return;
            }
        }
        else
        {
            if (!DbPermissions.CanUpdateValueList(valueListId))
            {
                _uiGlobal.ShowNotPermittedMessage("値リスト更新");
                return;
            }
        }
        var editorWindow = new ValueListEditorWindow(_uiGlobal, valueListId, dataType)
        {
            Owner = this
        };
        // The field is updated only from the editor's Committed event; closing without commit
        // leaves it unchanged.
        editorWindow.Committed += (_, args) => SetValueListId(viewField, args);
        editorWindow.ShowDialog();
    }

    /// <summary>
    /// 作成／変更した値リストを設定
    /// </summary>
    private void SetValueListId(DefViewField viewField, ValueListCommittedEventArgs args)
    {
        var valueListId = args.ValueListId;
        // When the commit reports no id, the list is looked up by the committed name under the
        // access lock.
        if (valueListId.IsEmpty)
        {
            using (Db.BeginAccessLock())
            {
                var valueList = Db.FindValueList(args.Data.Name);
                if (valueList != null) valueListId = valueList.Id;
            }
        }

        // The field is changed, after taking the lock, only when the id differs from the current
        // one.
        if (viewField.ValueList != valueListId)
        {
            if (BeginEdit() == false) return;
            viewField.ValueList = valueListId;
        }
    }

    /// <summary>
    /// フィールド追加
    /// </summary>
    private void FieldAddButtonClick(object sender, RoutedEventArgs e)
    {
        // A band must be active so the grid has a data source to add to.
        if (((DataPresenterBase)FieldsDataGrid).DataSource == null)
        {
            _uiGlobal.ShowMessage("フィールドを追加する階層を選択してください。");
            return;
        }

        if (!BeginEdit()) return;

        // After the lock, the cursor goes to the name cell of the add row.
        StartEditNewRecord();
    }

    /// <summary>
    /// フィールド削除
    /// </summary>
    private void FieldDelButtonClick(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the active row is selected so the delete command has a target;
        // with no active row a message is shown.
        if (((DataPresenterBase)FieldsDataGrid).SelectedItems.Records.Count == 0)
        {
            var activeRecord = ((DataPresenterBase)FieldsDataGrid).ActiveRecord;
            if (activeRecord == null)
            {
                _uiGlobal.ShowMessage("削除する行を選択してください。", DelRowCaption);
                return;
            }

            activeRecord.IsSelected = true;
        }

        // The delete command raises FieldsDataGridRecordsDeleting, which prompts and takes the
        // lock.
        DataPresenterCommands.DeleteSelectedDataRecords.Execute(null, FieldsDataGrid);
        UpdateFieldsDescription();
    }

    /// <summary>
    /// 履歴一覧画面呼出し
    /// </summary>
    private void HistoryButtonClick(object sender, RoutedEventArgs e)
    {
        // A table that is not stored yet has no history.
        if (_isNewTable)
        {
            _uiGlobal.ShowMessage("まず、テーブルの作成を完了して下さい。", HistoryCaption);
            return;
        }

        DbHistoryManager dbHistoryManager = DbHistoryManager.GetInstance();
        var param = dbHistoryManager.GetFilterParam(Db, _table.Id);
        dbHistoryManager.OpenHistory(_uiGlobal, Db.ShareDbId, param, null);
    }

    #region 編集ロック管理

    /// <summary>
    /// 編集ロック
    /// </summary>
    private bool BeginEdit()
    {
        // TableMaking mode never locks, so every edit is allowed at once.
        if (_mode == Mode.TableMaking) return true;

        // Returns true when editing may go ahead: Locked and Locking are accepted as they are, and
        // NoEdit starts a lock request.
        switch (_editInfo.Status)
        {
            case EditStatus.Locked:
            case EditStatus.Locking:
                return true;
            case EditStatus.NoEdit:
                // A null task means the lock could not even be requested, so an error is shown and
                // the edit is refused.
                if (Db.EditLockAsync(_table.Id) is not {} task)
                {
                    ShowErrorMessage(EditingResult.ClientContentionOrRestriction(Db));
                    return false;
                }

                // The state becomes Locking and true is returned before the server answers, so the
                // edit goes ahead while the request is pending.
                _editInfo.Locking();
                BeginEditRest(task);
                return true;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Completes a lock request: success stores the lock number and marks the title as editing; a
    /// refusal shows the error, rebuilds the view from the schema, dropping edits made meanwhile,
    /// and clears the state.
    /// </summary>
    private async void BeginEditRest(Task<LockResult> task)
    {
        try
        {
            var lockResult = await task;
            if (lockResult.IsSuccess)
            {
                _editInfo.Locked(lockResult.LockNo);
                Title = _namedTitle + "（編集中）";
                return;
            }

            ShowErrorMessage(EditingResult.ServerLockError(lockResult));
            UpdateDataSource();
            _editInfo.Clear();
        }
        catch (Exception e)
        {
            // Being async void, it logs every exception here instead of passing it on.
            StaticLog.UnexpectedException(e, nameof(BeginEditRest));
        }
    }

    private void ShowErrorMessage(EditingResult result)
    {
        _uiGlobal.ShowError(result, _orgTitle, this);
    }

    #endregion
    #region ActivateField

    /// <summary>
    /// フィールドをアクティブ化
    /// </summary>
    public void ActivateField(FieldId fieldId, DefViewField.Property? property = default, bool startEditingFieldName = false)
    {
        // Looks up the field under the access lock; a null property turns into an empty string for
        // the cell name, and a missing field leaves band and field null.
        ActiveInfo activeInfo;
        using (this.Db.BeginAccessLock())
        {
            var viewField = this._viewSchema!.FindViewField(fieldId);
            activeInfo = new(viewField?.ViewBand, viewField, $"{property}", startEditingFieldName);
        }

        SetActive(activeInfo);
    }

    /// <summary>
    /// 新規フィールドをアクティブ化
    /// </summary>
    public void NewField(BandId bandId)
    {
        // Targets the band's add row using the special NewViewField marker, which ProcessNewField
        // recognizes.
        DefViewBand viewBand = this._viewSchema!.GetViewBand(bandId);
        DefViewField viewField = ActiveInfo.NewViewField;
        ActiveInfo activeInfo = new(viewBand, viewField, "");
        SetActive(activeInfo);
    }

    /// <summary>
    /// 指定アクティブ情報へ変更
    /// </summary>
    private void SetActive(ActiveInfo activeInfo)
    {
        // Brings the window forward and stores the target; if the band changes, setting
        // ActiveDataItem raises TreeActiveNodeChanged, which finishes the field part.
        this.Activate();
        this._activeInfo = activeInfo;

        DefViewBand viewBand = _activeInfo.PopViewBand(_viewSchema!)!;
        if (this.BandsDataTree.ActiveDataItem != viewBand)
        {
            BandsDataTree.ActiveDataItem = viewBand;
            return;
        }

        // For the band already shown, the field is taken here; a missing or new field is handled
        // by ProcessNewField.
        DefViewField? viewField = _activeInfo.PopViewField(viewBand);
        if (ProcessNewField(viewField)) return;
        if (FieldsDataGrid.ActiveDataItem != viewField)
        {
            SetActiveItem(FieldsDataGrid, viewField);
            ProcessFieldNameCell(activeInfo.ShouldStartEditingFieldName);
        }
        else
        {
            // When the field is already active, only the name edit and the description cell are
            // applied.
            ProcessFieldNameCell(activeInfo.ShouldStartEditingFieldName);

            if (DescriptionDataGrid.Records.Count == 0) return;
            if (DescriptionDataGrid.Records[0] is not DataRecord record) return;
            var cell = _activeInfo.PopCell(record.Cells);
            if (cell == null) return;

            ShowDescriptionCheckBox.IsChecked = true;
            SetActiveItem(DescriptionDataGrid, cell);
        }
    }

    /// <summary>
    /// アクティブアイテム設定（設定して同時にアクティブレコード取得して選択）
    /// </summary>
    private static void SetActiveItem(XamDataGrid dataGrid, object? dataItem)
    {
        // Sets the active item, then makes its record the only selected one; if no record becomes
        // active the selection stays as it is.
        dataGrid.ActiveDataItem = dataItem;
        var record = dataGrid.ActiveRecord;
        if (record != null)
        {
            dataGrid.SelectedItems.Records.Clear();
            record.IsSelected = true;
        }
    }

    private void ProcessFieldNameCell(bool shouldStartEditingFieldName)
    {
        if (!shouldStartEditingFieldName) return;
        // Deferred to Loaded priority so the field row is active before its name cell is edited.
        this.Dispatcher.BeginInvoke(new Action(StartEditingFieldName), DispatcherPriority.Loaded);
    }

    private bool ProcessNewField(DefViewField? viewField)
    {
        // Returns true when no further activation is needed: no field at all, or the new-field
        // marker, which starts editing the add row.
        if (viewField == null) return true;
        
        if (ActiveInfo.IsNewField(viewField))
        {
            Dispatcher.BeginInvoke(new Action(StartEditNewRecord), DispatcherPriority.Loaded);
            return true;
        }

        return false;
    }

    #endregion

    #region 操作

    /// <summary>
    /// OK
    /// </summary>
    private void OkAction(Button button)
    {
        // Clears _ignoreClosing before OK, so its own Close call is not cancelled by a pending
        // closing prompt.
        _ignoreClosing = false;
        var result = ProcessOk();
        if (!result.IsSuccess) _uiGlobal.ShowError(result, null, this);
    }

    private EditingResult ProcessOk()
    {
        // Once OK has completed, later calls report success without repeating the work.
        if (_isOk) return EditingResult.Success();

        // 項目エラーチェック
        CheckError? error = _viewSchema!.Check(null);
        // A failed item check jumps to the faulty band, field or cell and returns its message.
        if (error != null)
        {
            SetActive(error.GetActiveInfo());
            return EditingResult.CreateError(error.Message);
        }

        // In TableMaking mode the view schema is written into the data structure and the window
        // closes.
        if (_mode == Mode.TableMaking)
        {
            _viewSchema.UpdateDataStructure(true);
            _isOk = true;
            Close();
        }

        // 変更内容チェック
        this._transaction = null;
        // A transaction is built only when a lock was requested or held; otherwise _transaction
        // stays null and WindowClosed has nothing to commit.
        if (_editInfo.Status != EditStatus.NoEdit)
            try
            {
                // The transaction is built and checked under the access lock and kept only after
                // Check passes.
                using (this.Db.BeginAccessLock())
                {
                    ITransaction transaction = CreateTransaction();
                    transaction.Check();
                    this._transaction = transaction;
                }
            }
            catch (RestrictionException e)
            {
                return EditingResult.CreateError(e.Message, e);
            }
            catch (UniqErrorException e)
            {
                return EditingResult.CreateError("重複禁止に指定したフィールドに重複する値があります。\n重複値をまず修正して下さい。重複値：" + $"{e.ErrorValue}", e);
            }
            catch (SchemaErrorException e)
            {
                // Schema and formula errors jump to the field involved when it belongs to this
                // table.
                ActiveInfo? info = GetActiveInfo(e);
                if (info != null) SetActive(info);
                return EditingResult.CreateError(e.Message, e);
            }
            catch (CalculationParseException e)
            {
                ActiveInfo? info = GetActiveInfo(e);
                if (info != null) SetActive(info);
                return EditingResult.CreateError(e.UserMsg, e);
            }
            catch (DataStructureException e)
            {
                return EditingResult.CreateError(e.Message, e);
            }

        // データ型の変更でデータが失われるフィールドの確認
        if (!_isNewTable)
        {
            // For a stored table, the old schema is compared with the edited one to find fields
            // whose data a type change would erase.
            var converter = GetSchemaConverterManager();
            if (converter.DataLossNewFields.Any())
            {
                string m1 = "データ型の変更によりデータがすべて失われるフィールドがあります。このまま続けますか？" + "\nフィールド：" + string.Join(", ", converter.DataLossNewFields.Select(f => f.Name));
                // Cancelling jumps to the first such field and returns success without closing, so
                // nothing is shown and CommitDataAsync reports a cancel.
                if (_uiGlobal.ShowMessage(m1, "確認", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                {
                    var field = converter.DataLossNewFields.First();
                    DefViewBand viewBand = this._viewSchema.GetViewBand(field.Band!.Id);
                    DefViewField viewField = viewBand.GetViewField(field.Id)!;
                    SetActive(new(viewBand, viewField, (Cell?)null));
                    return EditingResult.Success();
                }
            }
        }

        // The transition stack may run its next action and keep the window open by returning
        // false; a null stack closes as usual.
        bool? next = _windowTransitionStack?.RunNextAction(this);
        if (next == false) return EditingResult.Success();
        _isOk = true;
        Close();
        return EditingResult.Success();
    }

    private ConverterManager GetSchemaConverterManager()
    {
        using (this.Db.BeginAccessLock())
        {
            // The converter is given the stored schema and the edited schema under the access
            // lock.
            return new(_table.Schema, _viewSchema!.Schema);
        }
    }

    /// <summary>
    /// 自テーブルに関するビューフィールドの特定
    /// </summary>
    [CanBeNull]
    private ActiveInfo GetActiveInfo(SchemaErrorException error)
    {
        // Errors about another table give null; a missing band gives null band and field, and a
        // missing field gives only the band.
        if (!ReferenceEquals(_table, error.Table)) return null;

        IBand? band = error.Band;
        IField? field = error.Field;
        var viewBand = band == null ? null : _viewSchema!.GetViewBand(band.Id);
        var viewField = (viewBand == null || field == null) ? null : viewBand.GetViewField(field.Id)!;
        return new(viewBand, viewField, "");
    }

    [CanBeNull]
    private ActiveInfo GetActiveInfo(CalculationParseException error)
    {
        // Finds the field's table through its band; a field without a band, or one of another
        // table, gives null.
        IField? field = error.Field;
        if (field == null) return null;
        IBand? band = field.Band;
        ITable? table = band?.GetTable();
        if (!ReferenceEquals(_table, table)) return null;

        var viewBand = band == null ? null : _viewSchema!.GetViewBand(band.Id);
        var viewField = viewBand?.GetViewField(field.Id);
        return new(viewBand, viewField, "");
    }

    /// <summary>
    /// 編集取消
    /// </summary>
    private void CancelAction(Button button)
    {
        // Closing goes through WindowClosing, which may ask to keep the changes.
        Close();
    }

    #endregion

    #region ウィンドウイベント

    /// <summary>
    /// ウィンドウクローズ（終了前なので重いことしないこと）
    /// </summary>
    private void WindowClosing(object? sender, CancelEventArgs e)
    {
        // Closes requested while a deferred OK from the prompt is pending are refused.
        if (_ignoreClosing)
        {
            e.Cancel = true;
            return;
        }

        // In TableMaking mode the window closes without a prompt and without touching locks.
        if (_mode == Mode.TableMaking) return;

        EditStatus status = _editInfo.Status;
        // The prompt appears only when a lock was requested or held, OK has not run and the close
        // is not a back navigation.
        if (!_isOk && (status == EditStatus.Locked || status == EditStatus.Locking))
            if (!_isBack)
                switch (_uiGlobal.ShowMessage("内容が変更されています。変更内容を確定しますか？", _orgTitle, MessageBoxButton.YesNoCancel))
                {
                    case MessageBoxResult.No:
                        // Closed処理へ進む
                        break;
                    // Yes cancels this close and runs OK on a later dispatcher turn; OK closes the
                    // window itself if it succeeds.
                    case MessageBoxResult.Yes:
                        e.Cancel = true;
                        _ignoreClosing = true;
                        Dispatcher.BeginInvoke(new Action(() => OkAction(OkButton)));
                        return;
                    default:
                        e.Cancel = true;
                        return;
                }

        // The window is hidden at once while the commit or unlock runs in WindowClosed.
        Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// ウィンドウクローズ後処理（終了後の処理）
    /// </summary>
    private async void WindowClosed(object? sender, EventArgs e)
    {
        // TableMaking mode holds no lock and commits nothing here.
        if (_mode == Mode.TableMaking) return;

        try
        {
            Visibility = Visibility.Collapsed;

            // A closed database or a missing lock ends here, though _closeWaiter is still signaled
            // in finally.
            if (_table.IsDbClosed()) return;
            if (!await _editInfo.HasEditLockAsync()) return;
            EditLockNo lockNo = _editInfo.LockNo;

            // After OK with a checked transaction, the lock number is added and the transaction
            // committed; a negative age means the commit failed.
            if (_isOk && this._transaction != null)
            {
                ITransaction tr = this._transaction;
                this._transaction = null;
                // The edit state is marked as committing before the await.
                this._editInfo.Commiting();
                tr.AddLockNo(lockNo);
                long newAge = await this.Db.CommitAsync(tr);
                if (newAge < 0L)
                {
                    EditingResult result = EditingResult.CommitError(tr);
                    _uiGlobal.ShowError(result, _orgTitle);
                }
                else
                {
                    Committed(this, new(newAge, _table));
                }
            }
            else
            {
                // Without a commit, the lock is released so other clients can edit the table.
                await this.Db.EditUnlockAsync(lockNo);
            }

            _editInfo.Clear();
        }
        catch (Exception exception)
        {
            StaticLog.UnexpectedException(exception, nameof(WindowClosed));
        }
        finally
        {
            // Always signaled, even after an early return or an exception, so CommitDataAsync
            // never waits forever.
            _closeWaiter.Notify(true);
        }
    }

    private ITransaction CreateTransaction()
    {
        // The view schema is written into the data structure before the transaction reads it.
        this._viewSchema!.UpdateDataStructure(true);

        ITransaction tr = this.Db.CreateTransaction();
        // A new table is added as a whole; an existing one has its edited schema applied, and both
        // carry the auto-number start values of new fields.
        if (_isNewTable) tr.AddingTable(_table);
        else tr.UpdatingSchema(this._viewSchema.Schema);
        this._viewSchema.SetAutoNumberNextValueForNewFieldTo(tr);
        return tr;
    }

    #endregion

    #region IDataCommittable

    public bool HasDataToCommit() => this._editInfo.HasDataToCommit();

    /// <summary>
    /// Commits on request from outside: it leaves tree and cell editing, runs OK, and waits for the
    /// close to finish the commit or unlock.
    /// </summary>
    public async Task<EditingResult> CommitDataAsync()
    {
        using (this._commitDataAsyncMode.On())
        {
            _errorMessageInCommitDataAsync = null;
    
            // With nothing to commit it reports success without touching the window.
            if (!HasDataToCommit()) return EditingResult.Success();

            // A band rename that cannot end, such as an empty name, fails with the message kept by
            // TreeNodeExitingEditMode.
            if (!BandsDataTree.ExitEditMode(false))
            {
                this.Activate();
                return EditingResult.CreateError(_errorMessageInCommitDataAsync);
            }

            // 編集中のセルの内容を確定させる
            DataPresenterCommands.EndEditModeAndAcceptChanges.Execute(null, FieldsDataGrid);
            DataPresenterCommands.EndEditModeAndAcceptChanges.Execute(null, DescriptionDataGrid);

            EditingResult editingResult = this.ProcessOk();
            if (!editingResult.IsSuccess) return editingResult;
            // ProcessOk may succeed without closing, when the user cancels or the transition stack
            // keeps the window open. Nothing is committed then.
            if (!this._isOk)
            {
                this.Activate();
                return EditingResult.Cancel();
            }
            // Otherwise the window is closing. This waits until WindowClosed has committed or
            // unlocked.
            await this._closeWaiter.WaitAsync();
            return EditingResult.Success();
        }
    }

    /// <summary>
    /// Called when the edit lock may have been lost: with no lock number, or a lock that still
    /// exists, nothing changes; otherwise edits are dropped by a rebuild and the state and title
    /// are reset.
    /// </summary>
    public void LostEditLock()
    {
        EditLockNo lockNo = this._editInfo.LockNo;
        if (lockNo.IsEmpty) return;
        if (this.Db.EditLockExists(lockNo)) return;
        this.UpdateDataSource();
        this._editInfo.Clear();
        this.Title = this._namedTitle;
    }

    #endregion

    #endregion
}
