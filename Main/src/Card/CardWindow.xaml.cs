/*
 * Shows and edits one root record of a table as a card: root fields go through a card item
 * manager, and child bands and link-referencing tables appear as dock panes. UpdateUi is the
 * data-changed callback registered with the UiGlobal. It compares the last seen database age with
 * the schema, record and database ages and rebuilds the view table and panes, rebinds the target
 * row, or only refreshes cells. Edits start through Editing/CellEditing, which begin editing on
 * the view table, and end in CommitDataAsync, which collects the root row and every link-ref pane
 * into one transaction. A lock-guarded commit flag lets closing wait for a commit that is still
 * running. The card can also be bound to the main window's record list for previous/next
 * navigation, and its window, pane, item and zoom layout is restored in the constructor and
 * captured again by GetLayoutContent.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using DataStructure;
using DataStructure.Keys;
using DataStructure.Permissions;
using DataStructure.Settings;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DockManager;
using Infragistics.Windows.DockManager.Events;
using Infragistics.Windows.Ribbon;
using Main.Card.Item;
using Main.Card.Item.Layouter;
using CardItemLayouter = Main.Card.Item.Layouter.CardItemLayouter;
using Main.Card.ItemLayout;
using Main.Card.LayoutManagement;
using Main.Card.RecordListBinding;
using Main.Data;
using Main.DbHistory;
using Main.DbShare;
using Main.DbShare.UserControl;
using Main.LayoutKeeping;
using Main.LayoutKeeping.FieldWidth;
using Main.LayoutKeeping.FieldDisplay;
using Main.MainPanes.RecordList;
using Main.Output;
using Main.Parts.RecordSelection;
using Main.PcSetting;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.DockManager;
using UiSupporting.Managers;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UtilitiesLib;
using UtilitiesLib.Log;
using WebApiCommon.ShareSpace;

namespace Main.Card
{
   /// <summary>
   /// CardWindow.xaml の相互作用ロジック
   /// </summary>
   public partial class CardWindow : ICard, IDataCommittable, IDataEditable
   {
      private static readonly Logger Log = Logger.Get(nameof(CardWindow));

      /// <summary>
      /// Default height of the lower pane area, applied by InitializeSize. AdjustHeight does not
      /// auto-grow the window while that pane is visible.
      /// </summary>
      private const double DefaultSubSplitPaneHeight = 200;

      /// <summary>
      /// These flags are static, so they are shared by every card window, and each usage hint is
      /// shown at most once rather than once per window.
      /// </summary>
      private static bool _hasShownTabClosedMessage;
      private static bool _hasShownTabFieldHiddenMessage;
      private static bool _hasShownNoBindingMoveMessage;

      #region インスタンス変数

      private readonly UiGlobal _uiGlobal;

      /// <summary>
      /// These are resolved from _uiGlobal on every access, so they work only after the constructor
      /// has assigned it. InitializeSize runs before that assignment and uses none of them.
      /// </summary>
      private IDatabase Db => _uiGlobal.Db;
      private Data.MainContainer Main => _uiGlobal.Container<Data.MainContainer>();
      private MainWindow MainWindow => _uiGlobal.GetWindow<MainWindow>(true);
      private DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;
      internal UiGlobal UiGlobal => _uiGlobal;
      internal LayoutKeeping.LayoutKeeper LayoutKeeper => Main.LayoutKeeper;
      internal CardZoomHelper ZoomHelper => _zoomHelper;

      private readonly ITable _table;

      /// <summary>
      /// カードの元となるレコードのID
      /// 新規追加の場合はEmpty
      /// </summary>
      private RecordId _recordId;

      //RecordList連結用
      internal CardRecordListBinder CardRecordListBinder { get; private set; }
      /// <summary>
      /// Shows or hides the binding highlight. SetBinder passes binder != null, so it is visible
      /// exactly while a record list binder is attached.
      /// </summary>
      private readonly BindingBackground _bindingBackground;

      /// <summary>
      /// Owns the root-record field controls placed in RootRecordGrid. Its CellChanged event is
      /// what starts an edit through StartEdit, and its Layouter supplies the items used for tab
      /// order and the first editable field.
      /// </summary>
      private readonly CardItemManager _cardItemManager;

      /// <summary>
      /// Handles root item layout, zoom-driven relayout and window height auto-adjustment.
      /// ResizeGuard, AllowWindowHeightAutoAdjust and UpdateLayout calls in this class are
      /// delegated to it.
      /// </summary>
      private readonly CardLayoutController _cardLayoutController;

      private readonly CardZoomHelper _zoomHelper;

      /// <summary>
      /// レイアウト編集情報
      /// レイアウト編集中はnot null
      /// </summary>
      private readonly CardLayoutEditingBundle _layoutEditingBundle;
      /// <summary>
      /// The bundle is readonly and is set only in the constructor, so layout editing mode stays
      /// fixed for the whole life of the window.
      /// </summary>
      internal bool IsLayoutEditing => _layoutEditingBundle != null;

      // related with LayoutManagement
      private readonly CardLayoutHeader _layoutHeader;
      internal string LayoutName => _layoutHeader?.Name;
      /// <summary>
      /// Wraps the layout name in Japanese brackets for messages. It is null when there is no name,
      /// so string interpolation in ShowFieldWidthSettingWindow simply omits it.
      /// </summary>
      internal string LayoutNameDisplay => !string.IsNullOrEmpty(LayoutName) ? "「" + LayoutName + "」レイアウト" : null;
      internal int LayoutIndex => CardPropertyLayoutManager.GetLayoutIndex(_layoutHeader);

      /// <summary>
      /// Never null after construction, because SetBehaviorSetting replaces a null setting with a
      /// default CardBehaviorSetting.
      /// </summary>
      private CardBehaviorSetting _behaviorSetting;
      internal CardBehaviorSetting BehaviorSetting => _behaviorSetting;

      private readonly ICardLayoutContent _layoutContent;
      /// <summary>
      /// Set only by InitLayout and SwitchLayout, right before DoClose. It carries the layout index
      /// to reopen with, and whether it is the initial-layout request.
      /// </summary>
      internal CardReopeningRequest ReopeningRequest { get; private set; }

      /// <summary>
      /// Not readonly, because EditItemLayout replaces it with the detail returned by the item
      /// layout dialog. UpdateSchema hands it to the card item manager whenever the view table is
      /// rebuilt.
      /// </summary>
      private CardRootRecordDetailContent _rootDetailContent;

      /// <summary>
      /// DataChanged 時に使用する最新のテーブルのビュー
      /// </summary>
      private ViewTable _viewTable;
      /// <summary>
      /// 表示中の新規追加レコード
      /// 新規追加されると非null
      /// 新規追加がCommitされるとnull
      /// </summary>
      private IRootRecord _addingRecord;

      //テーブルのイベント処理
      readonly NonReentrantBlock _cellChangedBlock = new NonReentrantBlock();
      /// <summary>
      /// Held while the target row is rebound (UpdateUi, MoveRecordTo). ViewTableCollectionChanged
      /// runs UpdateChildRecordsPane through this block.
      /// </summary>
      readonly NonReentrantBlock _tableEventBlock = new NonReentrantBlock();
      /// <summary>
      /// SetBinder changes BindButton.IsChecked inside this block's Guard. The BindButton
      /// Checked/Unchecked handlers are registered through NonReentrant.GetRouted with this same
      /// block.
      /// </summary>
      readonly NonReentrantBlock _cardTableBindingBlock = new NonReentrantBlock();
      /// <summary>
      /// SwitchTabVisible and SetTabVisible hold this block, and ShowTabClosedMessage returns when
      /// IsRunning is true. As a result, hides made through the menu do not show the tab-closed
      /// hint.
      /// </summary>
      readonly NonReentrantBlock _showTabClosedMessageBlock = new NonReentrantBlock();

      /// <summary>
      /// Exposed so code outside this class can use the same block that filters the card items'
      /// CellChanged events.
      /// </summary>
      internal NonReentrantBlock CellChangedBlock => _cellChangedBlock;

      /// <summary>
      /// The view row currently shown. UpdateTargetRecord replaces it, moving the PropertyChanged
      /// subscription to the new row and releasing the edit lock of the old one.
      /// </summary>
      private ViewRootRecord _viewRootRecord;
      //引数による初期値
      private IRootRecord _initialContentRecord;

      #endregion インスタンス変数

      /// <summary>
      /// true の場合、編集中
      /// </summary>
      private bool _hasDataToCommit;

      /// <summary>
      /// コミット中ならtrue
      /// アクセスする場合は_commitingLockでロックする必要がある
      /// </summary>
      private bool _inCommiting;
      /// <summary>
      /// _inCommitingアクセスロック用
      /// </summary>
      private readonly object _commitingLock = new object();
      /// <summary>
      /// 最新のコミット結果
      /// </summary>
      EditingResult _lastCommitResult;

      /// <summary>
      /// Child-band panes keyed by band id. UpdateSchema creates panes for newly permitted bands
      /// and removes panes whose band is no longer permitted.
      /// </summary>
      private readonly Dictionary<BandId, ChildRecordsPane> _childRecordsPaneDic = new Dictionary<BandId, ChildRecordsPane>();
      /// <summary>
      /// Link-reference panes keyed by referencing table and link field. UpdateLinkRefPanes
      /// reconciles this dictionary against the table's link-ref dictionary on each refresh.
      /// </summary>
      private readonly Dictionary<TableIdAndFieldId, LazyLinkRefRecordsPane> _linkRefRecordsPaneDic = new Dictionary<TableIdAndFieldId, LazyLinkRefRecordsPane>();

      /// <summary>
      /// 初期化が完了したか
      /// </summary>
      private bool _isInitialized;

      /// <summary>
      /// 閉じようとしているならtrue
      /// </summary>
      private bool _isClosing;
      /// <summary>
      /// Set first in WindowClosed. Async continuations (commit, close requests, DoActive,
      /// UpdateUi) check it so they stop once the window is gone.
      /// </summary>
      private bool _isClosed;

      /// <summary>
      /// 新規レコードのコミットが完了した時に発生
      /// </summary>
      public event EventHandler<RootRecordEventArgs> NewRecordCommitted;

      public ITable Table => _table;
      public TableId TableId => _table.Id;

      /// <summary>
      /// 対象レコードのレコードIDを取得します。
      /// 新規追加カードの場合、Empty が返ります。
      /// </summary>
      public RecordId RecordId => _recordId;

      /// <summary>
      /// A card is new exactly while _recordId is empty. UpdateUi switches it to the committed id
      /// once it sees the added record.
      /// </summary>
      public bool IsNewRecord => _recordId.IsEmpty;

      /// <summary>
      /// With no view row bound yet, the card reports itself as not editable.
      /// </summary>
      public bool IsNoEdit => _viewRootRecord?.IsNoEdit ?? true;

      public CardWindow(UiGlobal uiGlobal,
                        ITable table,
                        RecordId recordId,
                        CardPropertyLayoutParam param,
                        bool setLocation,
                        IRootRecord initialContentRecord,
                        CardLayoutEditingBundle layoutEditingBundle = null)
      {
         // The XAML controls must exist first, because everything below, including InitializeSize,
         // touches named elements.
         InitializeComponent();

         var rootRecordLayoutProperty = param?.RootRecordLayoutProperty;
         var layoutContent = param?.LayoutContent;

         // Uses only the table and the passed property. With false as the third argument, the
         // width can only grow: if Width is 800 and the computed initial width is 600, Width stays
         // 800; if it is 900, Width becomes 900. Height is always set to 650.
         InitializeSize(table, rootRecordLayoutProperty, false);

         _uiGlobal = uiGlobal;
         _layoutEditingBundle = layoutEditingBundle;
         _table = table;
         _recordId = recordId;

         _layoutHeader = param?.Header;
         _rootDetailContent = rootRecordLayoutProperty?.Detail;
         _layoutContent = layoutContent;
         _initialContentRecord = initialContentRecord;

         var dbDefault = rootRecordLayoutProperty?.DbDefault;
         var commonProperty = rootRecordLayoutProperty?.CardCommon;
         var layouter = layoutContent?.Layouter;
         // The card item manager receives _cellChangedBlock, the same block CellEditing holds
         // while discarding changes after an error.
         _cardItemManager = new CardItemManager(uiGlobal, table, RootScrollViewer, RootRecordGrid, _cellChangedBlock, dbDefault, commonProperty, layouter);

         _zoomHelper = new CardZoomHelper(RootRecordGrid, _cardItemManager);

         // The starting zoom comes from the per-table value kept by LayoutKeeper. RestoreLayout
         // may later replace it with the zoom saved in the layout content.
         var cardRootRecordZoom = LayoutKeeper.CardRootRecordZoom.GetZoom(TableId);
         var viewArg = new CardLayoutViewArg(cardRootRecordZoom, true);
         _cardLayoutController = new CardLayoutController(this, DockManager, RootScrollViewer, RootRecordGrid, _cardItemManager.Layouter, _zoomHelper, viewArg);

         // Must come after _cardLayoutController is created, because SetBehaviorSetting forwards
         // the setting to it.
         SetBehaviorSetting(param?.BehaviorSetting, true);

         RootRecordGrid.Style = TryFindResource("RootRecordPanelStyle") as Style;

         // In layout editing, the bundle swaps the header and footer button panels for its own.
         // The button setup and footer width handling below then work on the swapped panels.
         if (layoutEditingBundle != null)
         {
            layoutEditingBundle.Setup(this, cardRootRecordZoom);
            ButtonPanel = layoutEditingBundle.SwitchHeaderButtonPanel(ButtonPanel);
            FooterButtonPanel = layoutEditingBundle.SwitchFooterButtonPanel(FooterButtonPanel);
         }

         ControlUtility.SetupButtons(ButtonPanel);

         LayoutNamePane.Setup(uiGlobal, this, Main.CardManagerReal.PropertyLayoutManager);
         MenuButton.SetMenuCreator(CreateMenu);

         PositionBar.Initialize(this);
         PositionBar.Visibility = Visibility.Hidden;

         // Without card visibility on the table, the navigation, record selection and binding
         // controls are hidden.
         if (!DbPermissions.IsTableVisible(table.Id, RecordDisplayFormat.Card))
         {
            PreviousButton.Visibility = Visibility.Collapsed;
            NextButton.Visibility = Visibility.Collapsed;
            SelectRecordButton.Visibility = Visibility.Collapsed;
            BindButton.Visibility = Visibility.Collapsed;
         }

         // Both duplicating and new-add create a record, so both are hidden without add
         // permission.
         if (!DbPermissions.IsRecordEditable(EditPermissionType.Add, table.Id))
         {
            DuplicateButton.Visibility = Visibility.Collapsed;
            NewAddButton.Visibility = Visibility.Collapsed;
         }

         if (!Main.GetSpaceDbPermission(DbPermissionType.History))
         {
            HistoryButton.Visibility = Visibility.Collapsed;
         }

         if (ShouldHideOutputButton(Main, table))
         {
            OutputButton.Visibility = Visibility.Collapsed;
         }

         _bindingBackground = new BindingBackground(BindingRectangle, HeaderGrid);

         _dragOverPopup = new DragOverPopup(RootScrollViewer);

         RootScrollViewer.PreviewDragOver += RootDragOver;
         RootScrollViewer.PreviewDragLeave += RootDragLeave;
         RootScrollViewer.PreviewDrop += RootDrop;
         DockManager.PaneDragStarting += DockManagerPaneDragStarting;

         // Cell changes are registered through NonReentrant.Get with _cellChangedBlock.
         // CellEditing wraps its discard-and-report work in a Guard on this same block.
         _cardItemManager.CellChanged += NonReentrant.Get<RoutedEventArgs>(CardItemManagerCellChanged, _cellChangedBlock);

         // Navigation and commit are async lambdas that await the operation, so the button click
         // returns to the dispatcher while commits or confirmations are pending.
         PreviousButton.Click += async (a, b) => await MoveRecord(false);
         SelectRecordButton.PreviewMouseLeftButtonDown += SelectRecordButtonMouseLeftButtonDown;
         NextButton.Click += async (a, b) => await MoveRecord(true);
         BindButton.Checked += NonReentrant.GetRouted(BindButtonChecked, _cardTableBindingBlock);
         BindButton.Unchecked += NonReentrant.GetRouted(BindButtonUnchecked, _cardTableBindingBlock);
         DuplicateButton.Click += DuplicateButtonClick;
         HistoryButton.Click += HistoryButtonClick;
         EditorInfoButton.Click += (a, b) => ShowEditUserInfo();
         OutputButton.Click += OutputButtonClick;
         DeleteButton.Click += DeleteButtonClick;
         // The delete button is always collapsed here.
         DeleteButton.Visibility = Visibility.Collapsed;

         ButtonPanel.SizeChanged += ButtonPanelSizeChanged;

         FooterGrid.SizeChanged += FooterGridSizeChanged;

         NewAddButton.Click += NewAddButtonClick;
         CommitButton.Click += async (a, b) => await CommitAsync();
         CloseButton.Click += (a, b) => DoClose();

         Loaded += WindowLoaded;
         PreviewMouseLeftButtonDown += WindowMouseLeftButtonDown;
         PreviewKeyDown += WindowKeyDown;
         Closing += WindowClosing;
         Closed += WindowClosed;

         // No view row exists yet at this point, so the status is empty. The title is the table
         // name, or the "(新規)" caption plus the table name for a new record.
         UpdateLayoutName();
         UpdateStatus();

         // UpdateUi is where the view table, child panes, target row and link-ref panes are built.
         // This registration is how it gets invoked for data changes.
         _uiGlobal.RegisterDataChanged(this, UpdateUi, true, false);

         RestoreLayout(layoutContent, setLocation);

         // A name appears in the upgrade notice only for layouts whose index is above 0; the
         // default layout is announced without a name.
         if (param?.LayoutVersionUpgraded == true)
         {
            var name = _layoutHeader?.LayoutIndex > 0 ? "「" + _layoutHeader.Name + "」" : "";
            _uiGlobal.ShowMessage("カードレイアウト" + name + "が更新されました。", "レイアウト更新");
         }
      }

      /// <summary>
      /// The output button is hidden only when the table has no usable templates and output
      /// functions are not allowed. Either one alone keeps it visible.
      /// </summary>
      public static bool ShouldHideOutputButton(Data.MainContainer main, ITable table)
      {
         return main.OutputManager.GetTemplateDataList(table, main.DbPermissions).Count == 0 && !main.DbPermissions.CanUseOutputFunctions();
      }

      private void RestoreLayout(ICardLayoutContent layoutContent, bool setLocation)
      {
         // Without saved content, the window keeps the default size set by InitializeSize.
         if (layoutContent == null)
            return;

         // Order is: window bounds, root area size, zoom, pane arrangement, then item layout.
         LayoutKeeper.SetWindowLayoutContent(this, layoutContent.Window, setLocation);

         _cardLayoutController.SetRootScrollViewerSize(layoutContent.SavedRootSize);

         _zoomHelper.SetZoom(layoutContent.SavedZoom);

         var panesAlign = layoutContent.PanesAlign;
         // The aligned pane description is preferred. The serialized dock layout is used only when
         // there is none.
         if (panesAlign != null)
         {
            CardPanesAligner.Restore(this, panesAlign);
         }
         else
         {
            ContentManger.DeserializePanesLayout(layoutContent.PanesLayout, DockManager, null);
         }

         _cardLayoutController.SetCardItemsLayoutContent(layoutContent.ItemsLayout);
      }

      private async void WindowLoaded(object sender, RoutedEventArgs e)
      {
         // The handler removes itself, so activation and navigation registration happen only on
         // the first load.
         Loaded -= WindowLoaded;

         BeginActivate();
         await MainWindow.NavigationManager.NavigateCardWindow(this);
      }

      internal void BeginActivate()
      {
         // Deferred through the Dispatcher so it runs after the current load work. _isInitialized
         // becomes true only here, so tab hides that happen during construction and loading never
         // trigger ShowTabClosedMessage.
         Dispatcher.BeginInvoke((Action)(() =>
         {
            // The window may have been closed or unloaded before the queued action runs.
            if (!IsLoaded)
               return;

            _layoutEditingBundle?.UpdateExplanationPaneLocation();

            Activate();

            _isInitialized = true;
         }));
      }

      private void InitializeSize(ITable table, CardRootRecordProperty rootRecordLayoutProperty, bool enforced = false)
      {
         ResetWidth(table, rootRecordLayoutProperty, enforced);

         Height = 650;
         SubSplitPane.Height = DefaultSubSplitPaneHeight;
      }

      private void ResetWidth(ITable table, CardRootRecordProperty rootRecordLayoutProperty, bool canSmall = false)
      {
         var initialWidth = CardItemLayouter.GetInitialWidth(table, rootRecordLayoutProperty);
         // With canSmall false, the window only widens. Passing true applies the computed width
         // even when it is smaller than the current one.
         if (!canSmall && initialWidth <= Width)
            return;

         Width = initialWidth;
      }

      private void AdjustHeight()
      {
         // Skipped before load, while the lower pane area is visible, or when the layout
         // controller does not allow auto height adjustment.
         if (!IsLoaded || SubSplitPane.Visibility == Visibility.Visible || !_cardLayoutController.AllowWindowHeightAutoAdjust())
            return;

         var rootHeight = RootScrollViewer.ActualHeight;
         // Grows the window so the root scroll area reaches 250. For example, with ActualHeight
         // 600 and a root height of 180, Height becomes 600 + 250 - 180 = 670.
         if (rootHeight < 250)
         {
            Height = ActualHeight + 250 - rootHeight;
         }
      }

      public ViewRootRecord GetViewRootRecord()
      {
         return _viewRootRecord;
      }

      private void RootDragOver(object sender, DragEventArgs e)
      {
         // Finds the card item under the pointer. The drag effect depends on that item's field and
         // whether the field is read-only for a new or existing record under the current
         // permissions.
         var objInfo = _cardItemManager.FindCardItem(e);
         var field = objInfo?.CardItem.Field;
         // When no field is found, isReadOnly falls back to false and SetDragEffects receives a
         // null field.
         var isReadOnly = field?.IsReadOnly(IsNewRecord, DbPermissions) ?? false;
         e.SetDragEffects(field, isReadOnly);

         if (objInfo == null)
         {
            _dragOverPopup.Hide();
         }
         else
         {
            _dragOverPopup.Show(objInfo.Element, e, objInfo.SubRect);
         }
      }
      private readonly DragOverPopup _dragOverPopup;
      private void RootDragLeave(object sender, DragEventArgs e)
      {
         e.SetHandled();
         _dragOverPopup.Hide();
      }
      private void RootDrop(object sender, DragEventArgs e)
      {
         // The drop is marked handled and the popup hidden before anything else, so neither stays
         // after an early return.
         e.SetHandled();
         _dragOverPopup.Hide();

         var objInfo = _cardItemManager.FindCardItem(e);
         var field = objInfo?.CardItem.Field;
         if (!e.GetDragObject(field, out var dragValue))
            return;

         // An edit is started before writing. On error, CellEditing has already queued the discard
         // and the error message, so the dropped value is not applied.
         using (var info = Editing())
         {
            if (info.IsError)
               return;

            objInfo.CardItem.SetDataAndActive(dragValue, objInfo.Element);
         }
      }

      private void DockManagerPaneDragStarting(object sender, PaneDragStartingEventArgs e)
      {
         _layoutEditingBundle?.PaneDragStarting(e);
      }

      public void Refresh()
      {
         // Discards pending edits in the root items and child panes. Link-reference panes are not
         // part of this discard.
         TargetRecordDiscardChanges();
      }

      private void TargetRecordDiscardChanges()
      {
         // IME composition is committed first, so text still being composed is pushed into the
         // control before the discard.
         ImeUtility.CommitInput(this);
         _cardItemManager.DiscardChanges(true);

         // Child panes are discarded after the root items, so root and child rows return to their
         // stored values together.
         foreach (var pane in _childRecordsPaneDic.Values)
         {
            pane.DiscardChanges();
         }
      }

      private void UpdateUi(DataChangeInfo changeInfo)
      {
         // The view table is told the age moved before any comparison below.
         _viewTable?.AgeUpdated();

         // Every refresh decision below compares this last seen age with a newer age: the added
         // record, the schema, the target record, or the whole database.
         var lastDbAge = changeInfo.LastDbAge;
         var updateContents = false;

         //新規追加が確定されていたら
         var added = _addingRecord;
         // A pending add counts as committed once the added record's age is newer than the last
         // seen age.
         if (added != null && lastDbAge < added.Age)
         {
            //新規追加完了
            _addingRecord = null;

            // The new id is adopted only if this window still shows that added record. If it has
            // moved to another record, listeners are only notified.
            if (ReferenceEquals((_viewRootRecord?.GetTargetRootRecord()), added))
            {
               //ウィンドウが関連づけられたまま保存された場合のみ更新
               _recordId = added.Id;
               updateContents = true;
            }

            //通知
            NewRecordCommitted?.Invoke(this, new RootRecordEventArgs(added));
            // Subscribers are dropped after the first notification, so each listener hears about
            // one added record only.
            NewRecordCommitted = null;
         }

         // The notification above still runs after close, so listeners of a commit made while
         // closing are informed.
         if (_isClosed)
            return;

         using (Db.BeginAccessLock())
         {
            var record = _table.GetRecord(_recordId);
            // A deleted target makes a bound card move to a blank new record, and makes an unbound
            // card close.
            if (!IsNewRecord && record.IsDeleted)
            {
               if (CardRecordListBinder != null)
               {
                  //別のレコードに移動
                  MoveRecordTo(RecordId.Empty);
               }
               else
               {
                  DoClose();
                  return;
               }
            }

            // A newer schema rebuilds the view table and panes and forces a full contents update.
            if (lastDbAge < _table.GetSchemaDynamicAge())
            {
               UpdateSchema(changeInfo.IsInitializing);

               updateContents = true;
            }

            if (updateContents)
            {
               // The target row is rebound inside _tableEventBlock, so ViewTableCollectionChanged
               // does not rebuild child panes in the middle of the rebind.
               using (_tableEventBlock.Guard())
               {
                  UpdateTargetRecord();
               }
            }

            bool refreshField = false;
            // The whole contents update when forced or when the record is newer. Otherwise, only
            // dynamic fields refresh, when the database overall is newer or the info is flagged as
            // just updated.
            if (updateContents || lastDbAge < record.Age)
            {
               UpdateContents(lastDbAge);
               refreshField = true;
            }
            else if (lastDbAge < Db.Age || changeInfo.IsNowUpdated)
            {
               RefreshRecordWithDynamicFields(null);
               refreshField = true;
            }

            if (refreshField)
            {
               UpdateTitle();
            }

            // Link-ref panes follow any schema change in the database, not only this table's,
            // because other tables may add or drop links to this one.
            if (updateContents || lastDbAge < Db.GetAllSchemaAge())
            {
               UpdateLinkRefPanes();
            }

            // Only for an existing record and a negative last seen age, the saved record positions
            // in the panes are reapplied. This is queued at Loaded priority so the panes are laid
            // out first.
            if (lastDbAge < 0 && !IsNewRecord)
            {
               Dispatcher.BeginInvoke((Action)(SetRecordPositions), System.Windows.Threading.DispatcherPriority.Loaded);
            }
         }
      }

      private void UpdateTitle()
      {
         // During layout editing, the title shows only the table name and the editing suffix, not
         // the record caption.
         Title = IsLayoutEditing ? _table.Name + "（レイアウト編集中）" : GetNormalTitle();
      }

      /// <summary>
      /// For example, with caption "A001", table "Orders" and pending edits, the title is "A001 -
      /// Orders（編集中）". Without a caption, only the table name is used.
      /// </summary>
      private string GetNormalTitle()
      {
         string title;

         var recordCaption = GetRecordCaption();
         if (string.IsNullOrEmpty(recordCaption))
         {
            title = _table.Name;
         }
         else
         {
            title = $"{recordCaption} - {_table.Name}";
         }

         if (_hasDataToCommit)
            title += "（編集中）";

         return title;
      }

      /// <summary>
      /// カードのタイトル部分に表示するレコード名称文字列を取得
      /// </summary>
      /// <returns></returns>
      private string GetRecordCaption()
      {
         if (IsNewRecord)
            return "(新規)";

         if (_viewRootRecord == null)
            return null;
         
         using (Db.BeginAccessLock())
         {
            // The caption field's display string is read under the access lock, because it comes
            // from the stored root record.
            return _viewRootRecord.GetTargetRootRecord().GetCellDisplayString(_table.Schema.CaptionFieldId);
         }
      }

      private void UpdateLayoutName()
      {
         LayoutNamePane.SetLayout(_layoutHeader);
      }

      internal IDisposable ResizeGuard()
      {
         return _cardLayoutController.ResizeGuard();
      }

      internal void SetBehaviorSetting(CardBehaviorSetting setting, bool updateLayout = true)
      {
         // A null setting becomes a default instance, so later code can use _behaviorSetting
         // without null checks.
         _behaviorSetting = setting ?? new CardBehaviorSetting(null);
         _cardLayoutController.SetBehaviorSetting(_behaviorSetting, updateLayout);
      }

      private void UpdateSchema(bool isInitializing)
      {
         // A fresh ViewTable is built on every schema change, rather than updating the old one.
         var schemaSetting = new SchemaSetting(_table.Schema, true);
         var viewTable = new ViewTable(_uiGlobal, _table, schemaSetting, null, false, null, null, null, false, null);

         // The old view table's handlers are removed before switching, so it no longer calls back
         // into this window.
         if( _viewTable != null)
         {
            _viewTable.CollectionChanged -= ViewTableCollectionChanged;
            _viewTable.DiscardChanges -= ViewTableDiscardChanges;
            _viewTable.Refreshed -= ViewTableRefreshed;
            _viewTable.ContextMenuCreated -= ViewTableContextMenuCreated;
         }

         _viewTable = viewTable;
         _viewTable.CollectionChanged += ViewTableCollectionChanged;
         _viewTable.DiscardChanges += ViewTableDiscardChanges;
         _viewTable.Refreshed += ViewTableRefreshed;
         _viewTable.ContextMenuCreated += ViewTableContextMenuCreated;
         // FailedAction is a single delegate rather than an event, so it is simply overwritten on
         // each new view table.
         _viewTable.FailedAction = ViewTableFailedAction;

         // The height check runs under ResizeGuard so the layout controller treats it as part of
         // one resize.
         using (ResizeGuard())
         {
            AdjustHeight();
         }

         // During initialization, no current item layout is carried over. On later schema changes,
         // the current arrangement is passed so it survives the rebuild.
         var itemsLayoutContent = isInitializing ? null : _cardLayoutController.GetCardItemsLayoutContent();

         _cardItemManager.UpdateViewTable(viewTable, _rootDetailContent, itemsLayoutContent);

         var viewRootBand = viewTable.RootViewBand;

         // Starts with every existing band and loses each one still permitted; the rest are
         // closed. For example, existing {1,2} and permitted {2,3} creates a pane for 3, updates
         // 2, and closes 1.
         var delBandIds = new HashSet<BandId>(_childRecordsPaneDic.Keys);
         foreach (var id in viewRootBand.PermittedChildBandIds)
         {
            delBandIds.Remove(id);
            var viewChildBand = viewTable.GetViewBand(id);

            if (!_childRecordsPaneDic.TryGetValue(id, out var childRecordsPane))
            {
               // The pane name encodes the band id and is what the saved pane layout refers to.
               // HidePane makes a user close keep the pane so it can be shown again.
               var con = new ContentPane
               { 
                  Name = $"_child_b{id.Value}",
                  CloseAction = PaneCloseAction.HidePane,
                  PinButtonVisibility = Visibility.Collapsed,
                  WindowPositionMenuVisibility = Visibility.Collapsed
               };
               // Column layout saved for this band, taken from the layout content given at
               // construction.
               var tableLayoutContent = CardLayoutContent.GetChildTableLayout(_layoutContent, id);
               childRecordsPane = new ChildRecordsPane(_uiGlobal, this, con, tableLayoutContent, IsLayoutEditing);
               con.Content = childRecordsPane;

               AddContentPane(con);

               _childRecordsPaneDic[id] = childRecordsPane;
            }

            // Columns are refreshed for new and existing panes alike, so a schema change updates
            // the fields of panes that already exist.
            childRecordsPane.UpdateColumns(viewChildBand, isInitializing);
         }

         foreach (var id in delBandIds)
         {
            var contentPane = _childRecordsPaneDic[id].ContentPane;
            // Set to RemovePane just before executing Close, so panes for dropped bands are
            // removed from the dock manager instead of hidden.
            contentPane.CloseAction = PaneCloseAction.RemovePane;
            ContentPaneCommands.Close.Execute(null, contentPane);

            _childRecordsPaneDic.Remove(id);
         }
      }

      private void UpdateTargetRecord()
      {
         var viewTable = _viewTable;

         ViewRootRecord viewRootRecord;
         // For a new record, a blank row is added to the view table. Any initial content (for
         // example a duplicated record) is applied to it once, and then cleared.
         if (_recordId.IsEmpty)
         {
            viewRootRecord = new ViewRootRecord();
            if (_initialContentRecord != null)
            {
               viewTable.SetNextInitialContentRecord(_initialContentRecord);
               _initialContentRecord = null;
            }

            viewTable.Add(viewRootRecord);
         }
         else
         {
            // For an existing record, the view table loads just that id (age -1) and returns its
            // row.
            viewTable.UpdateRecords(new[] {_recordId}, -1, null);
            viewRootRecord = viewTable.GetViewRootRecord(_recordId);
         }

         if (_viewRootRecord != null)
         {
            // The old row's subscription is removed and its edit lock released before the new row
            // takes over.
            _viewRootRecord.PropertyChanged -= ViewRootRecordPropertyChanged;
            _viewRootRecord.EditUnlockAsync();
         }

         _viewRootRecord = viewRootRecord;
         _cardItemManager.UpdateTargetRecord(viewRootRecord);
         _viewRootRecord.PropertyChanged += ViewRootRecordPropertyChanged;
      }

      private void UpdateContents(long lastAge)
      {
         _cardItemManager.UpdateControls();
         // A new record passes an empty id array, so only existing records are reloaded from the
         // store.
         _viewTable.UpdateRecords(IsNewRecord ? RecordId.EmptyArray : new[] { _recordId }, lastAge, null);
      }

      private void UpdateChildRecordsPane()
      {
         var viewTable = _viewTable;

         // Skipped when the view table is empty, no row is bound, or the bound row is not in the
         // current view table, as can happen during a rebind.
         if (viewTable.Count == 0 || _viewRootRecord == null)
            return;

         if (!_viewTable.HasViewRootRecord(_viewRootRecord))
            return;

         foreach (var id in viewTable.RootViewBand.PermittedChildBandIds)
         {
            if (_childRecordsPaneDic.TryGetValue(id, out var childRecordsPane))
            {
               // Maps the band id to this row's child table slot, so each pane shows the children
               // of the current root row.
               var index = ViewRootRecord.GetViewChildTableIndex(viewTable.RootViewBand, id);
               var viewChildTable = _viewRootRecord.ChildTables[index];
               childRecordsPane.UpdateRecords(viewChildTable);
            }
         }
      }

      public void SetRecordPositions()
      {
         // Each record pane jumps to the position stored in the behavior setting under the pane's
         // name.
         foreach (ContentPane pane in DockManager.GetPanes(PaneNavigationOrder.ActivationOrder))
         {
            if (!(pane.Content is ICardRecordsPane targetPane))
               continue;

            var pos = _behaviorSetting.GetRecordPosition(pane.Name);
            targetPane.JumpRecordTo(pos);
         }
      }

      private void ViewTableCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         //選択されているレコードが無くなったりすると操作されて選択サイクルが発生するためブロック
         _tableEventBlock.Run(UpdateChildRecordsPane);
      }

      private void ViewTableDiscardChanges(object sender, RecordEventArgs e)
      {
         TargetRecordDiscardChanges();
      }

      /// <summary>
      /// テーブルが更新された場合のViewTableのイベントハンドラ
      /// </summary>
      private void ViewTableRefreshed(object sender, UiSupporting.DataGrid.RefreshEventArgs e)
      {
         using (Db.BeginAccessLock())
         {
            // When the target leaves edit mode, RefreshRecord is called with an empty field list
            // so the edit state of the card or pane is reset.
            if (e.EndEditModeOfTarget)
            {
               // 編集状態解除と取消対象の項目更新
               RefreshRecord(e.ViewRecord, new FieldId[0], true);
            }

            //他の表示中のフィールドの更新
            RefreshRecordWithDynamicFields(e.FieldIds);
         }
      }

      /// <summary>
      /// 引数レコードのフィールドが更新された場合のビュー反映処理
      /// </summary>
      private void RefreshRecord(IViewRecord viewRecord, FieldId[] fieldIds, bool endEditModeOfTarget)
      {
         // Rows belonging to a different root row are ignored. The root row refreshes the card's
         // cells, and a child row refreshes the pane of its band, if there is one.
         if (!ReferenceEquals(_viewRootRecord, viewRecord.ViewRoot))
            return;

         if (ReferenceEquals(_viewRootRecord, viewRecord))
         {
            _cardItemManager.RefreshCells(fieldIds);
         }
         else
         {
            var bandId = viewRecord.ViewBand.Band.Id;
            if (_childRecordsPaneDic.TryGetValue(bandId, out var pane))
            {
               pane.RefreshCells(viewRecord, fieldIds, endEditModeOfTarget);
            }
         }
      }

      /// <summary>
      /// 動的フィールドが更新された場合のビュー反映処理
      /// </summary>
      private void RefreshRecordWithDynamicFields(FieldId[] appendedFieldIds)
      {
         // Starts from the table's dynamic field set and adds the given ids. Passing null
         // refreshes dynamic fields only, and an empty result does nothing.
         var fieldSet = Db.GetDynamicFieldSet(_table.Id);
         if (appendedFieldIds != null)
         {
            fieldSet.AddRange(appendedFieldIds);
         }

         if (fieldSet.Count == 0)
            return;

         _cardItemManager.RefreshCells(fieldSet.ToArray());
         foreach (var pane in _childRecordsPaneDic.Values)
         {
            pane.RefreshRecords(fieldSet);
         }
      }

      private void ViewTableContextMenuCreated(object sender, ContextMenuCreatedEventArgs e)
      {
         var menu = e.ContextMenu;
         // Only the cell menu type is supported, and it is placed to the right of the focused
         // element.
         if (e.Type == ContextMenuCreatedEventArgs.ActionType.Cell)
         {
            var target = Keyboard.FocusedElement as UIElement;
            if (target == null)
               return;

            menu.PlacementTarget = target;
            menu.Placement = PlacementMode.Right;
         }
         else
         {
            throw new ArgumentOutOfRangeException();
         }

         menu.IsOpen = true;
      }

      private void ViewTableFailedAction(EditingResult result)
      {
         // After the message, LockErrorProcess closes the card if it is a new record whose lock
         // failed.
         _uiGlobal.ShowError(result, null, this);

         LockErrorProcess(result);
      }

      private void UpdateLinkRefPanes()
      {
         var viewRootRecord = _viewRootRecord;
         // Keys are referencing tables, and each value maps that table's link fields into this
         // table.
         var refDic = _table.GetLinkRefDictionary();

         // Starts with every existing pane key. Keys still linked are removed, and the remaining
         // panes are closed at the end.
         var unknownKeys = new HashSet<TableIdAndFieldId>(_linkRefRecordsPaneDic.Keys);
         foreach (var pair in refDic)
         {
            var refTableId = pair.Key;
            var byLinkFieldIdDic = pair.Value;

            var refTable = Db.GetTable(refTableId);

            foreach (var linkFieldId in byLinkFieldIdDic.Keys)
            {
               var key = new TableIdAndFieldId(refTableId, linkFieldId);

               unknownKeys.Remove(key);

               if (!_linkRefRecordsPaneDic.TryGetValue(key, out var pane))
               {
                  // Visibility only decides whether a pane is created. A pane that already exists
                  // for the key is kept and updated.
                  if (!DbPermissions.IsTableVisible(refTableId))
                  {
                     continue;
                  }

                  var con = new ContentPane
                  {
                     Name = $"_ref_t{refTableId.Value}_b{linkFieldId.BandIndex}_f{linkFieldId.FieldIndex}",
                     CloseAction = PaneCloseAction.HidePane,
                     PinButtonVisibility = Visibility.Collapsed,
                     WindowPositionMenuVisibility = Visibility.Collapsed
                  };
                  var tableLayoutContent = CardLayoutContent.GetRefTableLayout(_layoutContent, key);
                  // A lazy wrapper is created. The pane's Target is what receives data, header and
                  // edit calls.
                  pane = new LazyLinkRefRecordsPane(this, con, _uiGlobal, refTable, linkFieldId, viewRootRecord, tableLayoutContent);
                  con.Content = pane;

                  AddContentPane(con);

                  _linkRefRecordsPaneDic[key] = pane;
               }
               else
               {
                  pane.Target.UpdateData(viewRootRecord, IsLayoutEditing);
               }

               // When a table links to this one through more than one field, the header is told to
               // distinguish the panes.
               pane.Target.UpdateHeader(byLinkFieldIdDic.Count > 1);
            }
         }

         foreach (var id in unknownKeys)
         {
            //ペインを閉じる
            ClosePane(_linkRefRecordsPaneDic[id].Target);
            _linkRefRecordsPaneDic.Remove(id);
         }
      }

      private void AddContentPane(ContentPane contentPane)
      {
         // Focus moving into a pane ends editing in the root items, so their pending value is
         // accepted first.
         contentPane.GotKeyboardFocus += (a, b) => ClearLogicalFocusInCardItem();

         contentPane.IsVisibleChanged += (a, b) =>
         {
            if (contentPane.Visibility == Visibility.Collapsed)
            {
               // In layout editing, once every pane is hidden the window is resized to the current
               // root area after layout, so the settings buttons stay reachable.
               if (IsLayoutEditing && DockManager.GetPanes(PaneNavigationOrder.ActivationOrder).All(p => !p.IsVisible))
               {
                  //すべてのペインが非表示になったらウィンドウサイズを小さくして設定ボタンが見えるようにする
                  var rootScrollViewerSize = RootScrollViewer.RenderSize;
                  Dispatcher.BeginInvoke((Action)(() => AdjustWindowSize(rootScrollViewerSize)), System.Windows.Threading.DispatcherPriority.Loaded);
               }

               ShowTabClosedMessage();
            }
         };

         SubGroupPane.Items.Add(contentPane);
      }

      /// <summary>
      /// タブが非表示になった時に表示タブを使いこなすことを促すメッセージを表示
      /// </summary>
      private void ShowTabClosedMessage()
      {
         // Checks in order: layout editing, not yet initialized, already shown once, then a
         // menu-driven hide.
         if (IsLayoutEditing)
            return;

         if (!_isInitialized)
            return;

         if (_hasShownTabClosedMessage)
            return;

         _hasShownTabClosedMessage = true;

         if (_showTabClosedMessageBlock.IsRunning)
            return;

         // Queued so the message window opens after the visibility change has finished.
         Dispatcher.BeginInvoke((Action)(() =>
         {
            SuppressibleMessageWindow.Show(_uiGlobal, UsageMessageType.CardTabHidden, "タブを閉じる", this);
         }));
      }

      /// <summary>
      /// CardItem が持つキーボードフォーカスを解除する
      /// </summary>
      /// <remarks>
      /// カードウィンドウ内の別の場所にフォーカスが移った時に、カードアイテムで編集中の値を確定させるため、
      /// カードアイテムが持つ論理フォーカスを解除する
      /// </remarks>
      internal void ClearLogicalFocusInCardItem()
      {
         // Returns when nothing in RootRecordGrid holds logical focus.
         if (!(ControlUtility.GetLogicalFocusedElement(RootRecordGrid) is DependencyObject focused))
            return;

         // Continues only when the focused element is under RootRecordGrid, or is no longer inside
         // any window.
         if (Infragistics.Windows.Utilities.GetAncestorFromName(focused, RootRecordGrid.Name) == null && ControlUtility.FindWindow(focused) != null)
            return;
            
         ControlUtility.ClearLogicalFocus(RootRecordGrid);
         
         try
         {
            _cardItemManager.AcceptChanges();
         }
         catch (InvalidValueException)
         {
            //InvalidValueExceptionは致命的なエラーは含まれないので、ユーザーにも表示しない
         }
      }

      /// <summary>
      /// タブ内のフィールドが非表示になっていることを知らせるメッセージを表示
      /// </summary>
      public void ShowTabFieldHiddenMessage()
      {
         //既に表示済みの場合は表示しない
         if (_hasShownTabFieldHiddenMessage)
            return;

         // The flag is static, so this hint appears once across all card windows.
         _hasShownTabFieldHiddenMessage = true;

         SuppressibleMessageWindow.Show(_uiGlobal, UsageMessageType.CardTabFieldHidden, "フィールド非表示", this);
      }

      internal void UpdateStatus()
      {
         if (IsLayoutEditing)
         {
            StatusTextBlock.Text = "レイアウト編集中";
         }
         else
         {
            UpdateStatusNormal();
         }

         UpdateTitle();
      }

      private void UpdateStatusNormal()
      {
         var nameList = new List<string>();

         // The root table counts as edited when its row reports data to commit.
         if (_viewRootRecord?.EditStatus.HasDataToCommit() ?? false)
         {
            nameList.Add(_table.Name);
         }

         // Link-ref table names are de-duplicated and sorted. For example, a root edit plus refs
         // "B" and "A" gives "編集中（Root、A、B）".
         var linkRefTableNameHash = new HashSet<string>();
         using (Db.BeginAccessLock())
         {
            foreach (var pair in _linkRefRecordsPaneDic)
            {
               var refTableId = pair.Key.TableId;
               var pane = pair.Value.Target;

               if (pane.HasDataToCommit())
               {
                  var name = Db.GetTable(refTableId).Name;
                  if (!string.IsNullOrEmpty(name))
                  {
                     linkRefTableNameHash.Add(name);
                  }
               }
            }
         }

         if (linkRefTableNameHash.Count > 0)
         {
            var tableNames = linkRefTableNameHash.ToArray();
            Array.Sort(tableNames);
            nameList.AddRange(tableNames);
         }

         // This is the single place where _hasDataToCommit is recomputed.
         _hasDataToCommit = nameList.Count > 0;

         // New-add stays enabled whenever no commit is running, because it commits first. Commit
         // needs both pending edits and no running commit.
         NewAddButton.IsEnabled = !_inCommiting;

         CommitButton.IsEnabled = (nameList.Count > 0) && !_inCommiting;
         StatusTextBlock.Text = (nameList.Count == 0) ? "" : $"編集中（{string.Join("、", nameList)}）";
      }

      private void ViewRootRecordPropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         // Only edit status changes affect the status line and title.
         if (e.PropertyName == "EditStatus")
         {
            UpdateStatus();
         }
      }

      private void CardItemManagerCellChanged(object sender, RoutedEventArgs e)
      {
         StartEdit(e);
      }

      /// <summary>
      /// フィールド値変更時の編集開始
      /// </summary>
      /// <remarks>
      /// 編集を開始できなかった場合は変更を破棄し、イベントを処理済みにする
      /// </remarks>
      internal bool StartEdit(RoutedEventArgs args, Cell cell = null)
      {
         using (var result = Editing(cell))
         {
            // On failure the routed event is marked handled, so the change does not propagate
            // further.
            if(result.IsError && args != null)
               args.SetHandled();

            return !result.IsError;
         }
      }

      public EditingContext Editing(Cell cell = null)
      {
         return CellEditing(cell);
      }

      internal EditingContext CellEditing(Cell cell, IRootRecord contentRecord = null)
      {
         // The row is captured once, so the whole method works on the row shown when editing
         // began.
         var viewRootRecord = _viewRootRecord;
         EditingContext context;
         if (cell != null)
         {
            // For a grid cell, manual input on its field is checked first. On error, the card's
            // changes are discarded and the field-named error is shown later on the dispatcher.
            var field = DataGridFieldManager.GetDbField(cell.Field, true);

            var checkInfo = DataGridController.CheckManualInput(field, viewRootRecord, DbPermissions);
            if (checkInfo.IsError)
            {
               var result = checkInfo.EditingResult;
               _uiGlobal.Dispatcher.BeginInvoke((Action)(() =>
               {
                  //不正な値の場合、更新した値を判定する場所なので、
                  //取り消しボタンで不正登録できないようにする
                  using (_cellChangedBlock.Guard())
                  {
                     TargetRecordDiscardChanges();
                     _uiGlobal.ShowError(result, $"「{field.Name}」フィールド", this);
                     TargetRecordDiscardChanges();
                  }
               }));

               return checkInfo;
            }
         }

         // Starts editing the root row in the view table. On error, a discard, a table-named error
         // and LockErrorProcess are queued, all under _cellChangedBlock.
         context = _viewTable.StartEdit(viewRootRecord);
         if (context.IsError)
         {
            var result = context.EditingResult;
            Action action = () =>
            {
               //TargetRecordDiscardChanges 時のイベントでも反応しないようにする
               using (_cellChangedBlock.Guard())
               {
                  TargetRecordDiscardChanges();
                  _uiGlobal.ShowError(result, $"「{_table.Name}」テーブル", this);
                  TargetRecordDiscardChanges();

                  LockErrorProcess(result);
               }
            };
            _uiGlobal.Dispatcher.BeginInvoke(action);

            return context;
         }

         if (cell != null)
         {
            var record = cell.Record;
            // A cell on a grid's add row is committed into its record manager before editing
            // continues.
            if (record.IsAddRecord)
            {
               record.RecordManager.CommitAddRecord();
            }
         }

         // Without a pending task, the context is returned as it is. Otherwise it is updated with
         // the row and an optional content record.
         if (!context.HasTask)
            return context;
         
         context.Update(viewRootRecord, contentRecord);
         return context;
      }

      public bool HasDataToCommit()
      {
         return _hasDataToCommit;
      }

      public void LostEditLock()
      {
         // The lost lock is propagated to the root row and to every link-ref pane.
         _viewRootRecord?.ProcessLostLock();

         foreach (var linkRefRecordsPane in _linkRefRecordsPaneDic.Values)
         {
            linkRefRecordsPane.Target.LostEditLock();
         }
      }

      private async void SelectRecordButtonMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
      {
         // The press is handled here, and the check state is toggled manually; unchecking just
         // returns.
         e.Handled = true;

         var button = SelectRecordButton;
         button.IsChecked = !button.IsChecked;

         if (button.IsChecked == false)
            return;

         // Pending edits must be confirmed, committed or discarded before a record can be chosen.
         // Cancelling unchecks the button.
         if (_hasDataToCommit)
         {
            if (!await ConfirmEditingData())
            {
               button.IsChecked = false;
               return;
            }
         }

         var window = _uiGlobal.RecordSelectionManager.GetWindow(TableId);
         if (window == null)
            return;

         // A selection window that is already open is hidden instead of being shown again.
         if (window.IsVisible)
         {
            window.HidePopup();
            button.IsChecked = false;
            return;
         }

         // The handlers are attached for this popup only, and RecordSelectionWindowEnded detaches
         // them.
         window.SelectedRecordsChanged += RecordSelectionWindowSelectedRecordsChanged;
         window.Ended += RecordSelectionWindowEnded;

         await window.ShowPopup(button, new[] { RecordId }, false, true);
      }

      private void RecordSelectionWindowSelectedRecordsChanged(object sender, EventArgs e)
      {
         var ids = (sender as RecordSelectionWindow).GetSelectedRecordIds();
         // An empty selection moves the card to a blank new record.
         var id = ids.Length > 0 ? ids[0] : RecordId.Empty;
         MoveRecordTo(id);
      }

      private void RecordSelectionWindowEnded(object sender, EventArgs e)
      {
         (sender as RecordSelectionWindow).SelectedRecordsChanged -= RecordSelectionWindowSelectedRecordsChanged;
         (sender as RecordSelectionWindow).Ended -= RecordSelectionWindowEnded;

         SelectRecordButton.IsChecked = false;
      }

      internal async Task MoveRecord(bool toNext)
      {
         if (!_hasShownNoBindingMoveMessage)
         {
            SuppressibleMessageWindow.Show(_uiGlobal, UsageMessageType.CardRecordMoved, "レコードの移動",this);
         }

         // Moving needs a record list binding; one is created here if there is none. Pending edits
         // are resolved next, then the binder steps from the current id.
         if (!BindToRecordList())
            return;

         if (_hasDataToCommit)
         {
            if (!await ConfirmEditingData())
               return;
         }

         CardRecordListBinder.MoveRecord(toNext, _recordId);
      }

      internal async Task MoveRecordTo(int dataIndex)
      {
         // Unlike MoveRecord, this does not create a binding and does nothing when unbound.
         if (CardRecordListBinder == null)
            return;

         if (_hasDataToCommit)
         {
            if (!await ConfirmEditingData())
               return;
         }

         CardRecordListBinder.MoveRecordTo(dataIndex);
      }

      private async Task<bool> ConfirmEditingData()
      {
         var text = "編集中のデータがあります。確定しますか？\n　はい → 確定して移動\n　いいえ → 破棄して移動\n　キャンセル → 移動しない";
         // Yes commits and fails the move if the commit fails. No discards the edits and releases
         // locks. Cancel or closing the dialog keeps the card where it is.
         switch (_uiGlobal.ShowMessage(text, "レコード移動", MessageBoxButton.YesNoCancel, this))
         {
            case MessageBoxResult.Yes:
               if (!await CommitAsync())
                  return false;
               break;
            case MessageBoxResult.No:
               await UnlockAllAsync();
               break;
            default:
               return false;
         }

         return true;
      }

      private void BindButtonChecked(object sender, RoutedEventArgs e)
      {
         // If binding fails, the check is reverted and the event is marked handled.
         if (!BindToRecordList())
         {
            e.SetHandled();
            BindButton.IsChecked = false;
         }
      }

      private void BindButtonUnchecked(object sender, RoutedEventArgs e)
      {
         // Clears the binding and re-enables both move buttons, which default to enabled without a
         // binder.
         CardRecordListBinder?.ClearBind();

         UpdateMoveButtonEnable();
      }

      private bool BindToRecordList()
      {
         _hasShownNoBindingMoveMessage = true;

         // An existing binding is reused as it is.
         if (CardRecordListBinder != null)
            return true;

         // Binding needs the main window's active record list to show this same table.
         var pane = ((MainWindow)(_uiGlobal.MainWindow)).GetActiveRecordListPane();
         if (pane?.Table != _table)
         {
            _uiGlobal.ShowMessage($"連結するための「{_table.Name}」テーブルをメイン画面でアクティブにして下さい。", "表と連結");
            return false;
         }

         // Taking over another card's binding needs confirmation.
         if (pane.CardRecordListBinder != null)
         {
            var result = _uiGlobal.ShowMessage("別のカードが連結しています。連結を変更してもよろしいですか？", "表と連結", MessageBoxButton.OKCancel);
            if (result != MessageBoxResult.OK)
               return false;
         }

         if (!CardRecordListBinder.Bind(this, pane))
            return false;

         UpdateMoveButtonEnable();

         return true;
      }

      internal void SetBinder(CardRecordListBinder binder)
      {
         using (_cardTableBindingBlock.Guard())
         {
            // Setting the same binder again changes nothing. Passing null clears the check state
            // and hides the highlight.
            if (CardRecordListBinder == binder)
               return;

            CardRecordListBinder = binder;

            BindButton.IsChecked = binder != null;
         
            _bindingBackground.Show(binder != null);
         }
      }

      internal void UpdateMoveButtonEnable()
      {
         // Without a binder both buttons stay enabled, so pressing them goes through MoveRecord,
         // which tries to bind.
         PreviousButton.IsEnabled = CardRecordListBinder?.CanMovePrevious() ?? true;
         NextButton.IsEnabled = CardRecordListBinder?.CanMoveNext() ?? true;
      }

      private void DuplicateButtonClick(object sender, RoutedEventArgs e)
      {
         if (_viewRootRecord == null)
            return;

         IRootRecord record;
         using (Db.BeginAccessLock())
         {
            // The stored record is copied under the access lock and opened in a new card with an
            // empty id, where UpdateTargetRecord applies it as initial content.
            record = _viewRootRecord.GetTargetRootRecord().Duplicate();
         }

         _uiGlobal.CardManager.Open(_table, RecordId.Empty, null, null, record);
      }

      private void HistoryButtonClick(object sender, RoutedEventArgs e)
      {
         // A record that has not been committed has no history yet.
         if (IsNewRecord)
         {
            _uiGlobal.ShowMessage("まず、編集を確定して下さい。");
            return;
         }

         var histMgr = DbHistoryManager.GetInstance();
         var param = histMgr.GetFilterParam(Db, Table.Id, new[] { RecordId }, false, null, null, null);
         histMgr.OpenHistory(_uiGlobal, Db.ShareDbId, param);
      }

      private void OutputButtonClick(object sender, RoutedEventArgs e)
      {
         var emptyArray = new IRootRecord[0];

         // Records are fetched by the delegate when output runs, giving the current row or an
         // empty array.
         var property = new OutputProperties
         {
            GetShownRecordsFunc = () =>
            {
               var record = _viewRootRecord?.GetTargetRootRecord();
               return record != null ? new[] { record } : emptyArray;
            }
         };

         Main.OutputManager.OutputStart(_uiGlobal, Table, property, OutputManager.OpenFrom.Card);
      }

      private void DeleteButtonClick(object sender, RoutedEventArgs e)
      {
      }

      internal void EditItemLayout()
      {
         // Available only during layout editing and without pending edits.
         if (!IsLayoutEditing)
            return;

         if (_hasDataToCommit)
            return;
         
         var cardRootRecordContent = _cardItemManager.GetContent();
         var cardItemLayouterContent = _cardItemManager.Layouter.GetContent();

         var rootScrollViewerSize = RootScrollViewer.RenderSize;

         // The dialog is seeded with the current item content, layouter content, zoom and root
         // area size, and is modal over this card.
         var window = new ItemLayoutWindow(_uiGlobal,
                                           _table,
                                           _recordId,
                                           rootScrollViewerSize,
                                           _zoomHelper.GetZoom(),
                                           cardRootRecordContent,
                                           cardItemLayouterContent)
         {
            Owner = this
         };

         var result = window.ShowDialog();
         if (result != true)
         {
            return;
         }

         // On OK, the new properties and detail are applied inside SwitchingRootRecordContent.
         using (_cardItemManager.SwitchingRootRecordContent())
         {
            var content = window.RootRecordLayoutContent;
            _cardItemManager.UpdateProperty(content.DbDefault, content.CardCommon);

            _rootDetailContent = content.Detail;

            // UpdateUi is rerun with the info from DataChangeInfo.GetInitialAge, so the new
            // properties go through the regular refresh path.
            var dataChangedInfo = DataChangeInfo.GetInitialAge(Db);
            UpdateUi(dataChangedInfo);
         }
      }

      private void ButtonPanelSizeChanged(object sender, SizeChangedEventArgs e)
      {
         // Only height changes of the header button panel request a height re-adjustment.
         if (!e.HeightChanged)
            return;

         _cardLayoutController.RequestWindowHeightAutoAdjust();
      }

      private void FooterGridSizeChanged(object sender, SizeChangedEventArgs e)
      {
         // Skipped in layout editing, because the footer panel then belongs to the editing bundle.
         if (IsLayoutEditing)
            return;

         if (!e.WidthChanged)
            return;

         // "before" reads whether the panel is currently capped. Crossing the 380 threshold either
         // way requests a height re-adjustment, because wrapping changes the footer height.
         var before = FooterButtonPanel.MaxWidth < double.MaxValue;
         var current = e.NewSize.Width < 380;
         if (before != current)
         {
            _cardLayoutController.RequestWindowHeightAutoAdjust();
         }

         if (current)
         {
            //幅が狭い場合は、ボタンを折り返す

            //閉じるボタンが1つだけ入る幅を取得
            var button = CloseButton;
            // With a close button 80 wide and margins of 4 on each side, the cap is 89, so the
            // buttons stack one per line.
            var width = button.ActualWidth + button.Margin.Left + button.Margin.Right + 1;
            FooterButtonPanel.MaxWidth = width;
         }
         else
         {
            FooterButtonPanel.ClearValue(FrameworkElement.MaxWidthProperty);
         }
      }

      private async void NewAddButtonClick(object sender, RoutedEventArgs e)
      {
         // Commits first; with nothing pending this succeeds at once. The card then switches to a
         // blank record and focuses the first editable item.
         if (!await CommitAsync())
            return;

         MoveRecordTo(RecordId.Empty);

         var first = _cardItemManager.Layouter.GetItems().OfType<CardItem>().FirstOrDefault(i => !i.IsReadOnly);
         first?.Activate();
      }

      internal void MoveRecordTo(RecordId recordId)
      {
         // Ignored while edits are pending, so callers must confirm or commit first.
         if (_hasDataToCommit)
            return;

         using (Db.BeginAccessLock())
         {
            var selected = _table.GetRecord(recordId);

            // A deleted target is replaced by an empty id, which turns the card into a new record.
            _recordId = selected.IsDeleted ? RecordId.Empty : recordId;

            using (_tableEventBlock.Guard())
            {
               UpdateTargetRecord();
            }

            // Age -1 makes the view table reload the record regardless of age.
            UpdateContents(-1);
            UpdateTitle();

            UpdateLinkRefPanes();
         }

         // The position bar and the panes' saved positions are updated after the lock is released.
         CardRecordListBinder?.UpdatePositionBar();
         SetRecordPositions();
      }

      private async Task UnlockAllAsync()
      {
         // Edits are discarded first, then the UI is disabled while the root row and each link-ref
         // pane release their locks.
         EndEditMode(true);

         SetEnable(false);

         NewAddButton.IsEnabled = false;
         CommitButton.IsEnabled = false;

         try
         {
            if (_viewRootRecord != null)
            {
               await _viewRootRecord.EditUnlockAsync();
            }

            foreach (var linkRefRecordsPane in _linkRefRecordsPaneDic.Values)
            {
               await linkRefRecordsPane.Target.UnlockAllAsync();
            }
         }
         finally
         {
            // The finally block re-enables the UI and recomputes the status even if an unlock
            // throws.
            SetEnable(true);

            UpdateStatus();
         }
      }

      /// <summary>
      /// 編集中のデータをコミットし、失敗した場合はエラーを表示します。
      /// </summary>
      /// <returns>コミットに成功した場合 true</returns>
      private async Task<bool> CommitAsync()
      {
         var result = await CommitDataAsync();
         // The error is shown only while the window is still open. CommitErrorProcess then closes
         // a new card it cannot write, or focuses the failing field.
         if (result.IsError && !_isClosed)
         {
            _uiGlobal.ShowError(result, null, this);
            CommitErrorProcess(result);

            return false;
         }

         return true;
      }

      /// <summary>
      /// ロックエラー時にカードウィンドウが表示されていないケースをチェックして修正する
      /// </summary>
      private void LockErrorProcess(EditingResult result)
      {
         if (!result.IsError)
            return;

         if (_isClosed)
            return;

         // Only a new record whose lock failed is closed; other lock errors leave the card open.
         if (IsNewRecord && result.IsLockFailed)
         {
            //新規レコードのロックに失敗した場合はカードを閉じる
            ForciblyClose();
         }
      }

      /// <summary>
      /// コミットに失敗した場合の処理
      /// メッセージ出力は行わない
      /// </summary>
      public void CommitErrorProcess(EditingResult result)
      {
         if( result.IsError && !_isClosed )
         {
            // A new record whose row cannot be written is closed. Otherwise the field named in the
            // result, if any, is activated.
            if (IsNewRecord && !_viewRootRecord.CanWrite)
            {
               //新規レコードに書き込めない場合は、カードを閉じる
               ForciblyClose();
            }
            else
            {
               //エラーが発生したフィールドがある場合はそのフィールドを取得してアクティブにする
               var field = result.GetField();
               DoActive(field);
            }
         }
      }

      /// <summary>
      /// 編集中のデータをコミットします。
      /// コミットに成功しなかった場合、CommitErrorProcess を呼び出してください
      /// コミット失敗時のメッセージ表示、カードウィンドウの表示等の処理は、この関数を呼んだだけでは処理されません
      /// </summary>
      public async Task<EditingResult> CommitDataAsync()
      {
         // Nothing pending, or a commit already running, returns success without doing anything.
         if (!_hasDataToCommit)
            return EditingResult.Success();

         if (_inCommiting)
            return EditingResult.Success();

         // Pending input is accepted first. If any part rejects it, the card is activated and the
         // commit is cancelled.
         if (!EndEditMode())
         {
            DoActive();
            return EditingResult.Cancel();
         }

         // The flag is set before the first await, so Closing and Closed see the commit as running
         // and wait for it.
         SetCommiting(true);   //重複してコミットを実行しないようにする

         SetEnable(false);
         _lastCommitResult = null;

         //ボタン変更
         NewAddButton.IsEnabled = false;
         CommitButton.IsEnabled = false;

         try
         {
            var result = await CommitDataInternal();
            _lastCommitResult = result;

            if (!result.IsSuccess && !_isClosed)
            {
               //エラーが発生したフィールドがある場合はそのフィールドを取得してアクティブにする
               var field = result.GetField();
               DoActive(field);
            }

            return result;
         }
         finally
         {
            // The finally block clears the flag and wakes WaitForCommit, then re-enables the UI
            // and recomputes the status.
            SetCommiting(false);

            SetEnable(true);
            UpdateStatus();
         }
      }

      private bool IsLastCommitSuccess()
      {
         // False when no commit has finished since the last reset, because CommitDataAsync clears
         // the result at its start.
         return _lastCommitResult?.IsSuccess ?? false;
      }

      private void DoActive(IField field = null)
      {
         // Only fields of this card's table are targeted. Other fields are passed on as
         // FieldId.Empty.
         var viewField = ReferenceEquals(_table, field?.GetTable()) ? field : null;
         DoActive(viewField?.Id ?? FieldId.Empty);
      }

      public void DoActive(FieldId fieldId)
      {
         if (_isClosed)
            return;

         // The window is shown and restored before the field lookup, so it is brought forward even
         // when the field is not found.
         Visibility = Visibility.Visible;
         if (WindowState == WindowState.Minimized)
         {
            WindowState = WindowState.Normal;
         }
         Activate();

         Action action;
         using (Db.BeginAccessLock())
         {
            var field = _table.GetField(fieldId);
            if (field == null)
               return;

            var band = field.Band;
            if (band.IsRootBand())
            {
               // Focus is queued on the Dispatcher and runs after the access lock is released.
               action = () => _cardItemManager.Activate(fieldId);
            }
            else
            {
               var pane = FindChildRecordsPane(band);
               if (pane == null)
                  return;

               action = () => pane.Activate(fieldId);
            }
         }

         Dispatcher.BeginInvoke(action);
      }

      private ChildRecordsPane FindChildRecordsPane(IBand band)
      {
         var bands = new HashSet<BandId>(_childRecordsPaneDic.Keys);
         // Walks up from the band until a band with a pane is found. For example, a grandchild
         // band without its own pane maps to its parent's pane.
         while (band != null)
         {
            if (bands.Contains(band.Id))
            {
               return _childRecordsPaneDic[band.Id];
            }

            band = band.GetParentBand();
         }

         return null;
      }

      /// <summary>
      /// コミットの前処理
      /// </summary>
      private bool EndEditMode(bool discard = false)
      {
         try
         {
            // The root items are handled first, then child panes, then link-ref panes. The first
            // pane that refuses stops the loop and returns false.
            if (discard)
            {
               _cardItemManager.DiscardChanges(true);
            }
            else
            {
               _cardItemManager.AcceptChanges();
            }

            foreach (var pane in _childRecordsPaneDic.Values)
            {
               if (!pane.EndEditMode(discard))
               {
                  return false;
               }
            }

            foreach (var pane in _linkRefRecordsPaneDic.Values)
            {
               if (!pane.Target.EndEditMode(discard))
               {
                  return false;
               }
            }

            return true;
         }
         catch (InvalidValueException ex)
         {
            // An invalid value is shown as a message, and EndEditMode returns false instead of
            // throwing.
            _uiGlobal.ShowMessage(ex.GetErrorMessage(Db));
            return false;
         }
      }

      /// <summary>
      /// 編集中のレコードと参照レコードの変更をまとめてトランザクションでコミットする
      /// </summary>
      private async Task<EditingResult> CommitDataInternal()
      {
         var transaction = Db.CreateTransaction();
         var notifier = new EditingResultNotifier();
         var commitHelper = new CommitHelper();
         var hasCommitData = false;

         var viewRootRecord = _viewRootRecord;
         if (viewRootRecord != null && viewRootRecord.EditStatus.HasDataToCommit())
         {
            // The root row joins the transaction only when it has data, and the commit helper
            // records it as added or changed.
            hasCommitData = await viewRootRecord.CreateTransactionAsync(transaction, notifier);
            if (hasCommitData)
            {
               commitHelper.ToAddOrChange(viewRootRecord);
            }
         }

         foreach (var pane in _linkRefRecordsPaneDic.Values)
         {
            // Every link-ref pane adds its own changes to the same transaction, so they commit
            // together with the root row.
            await pane.Target.CreateTransactionAsync(transaction, commitHelper);
         }

         // An empty transaction succeeds without contacting the database.
         if (!transaction.HasContents)
            return EditingResult.Success();

         var checkResult = EditingResult.CheckTransaction(transaction);
         if (checkResult.IsError)
            return checkResult;

         commitHelper.Commiting();

         // The added record is stored before awaiting the commit, so a following UpdateUi pass can
         // match it by age.
         if (hasCommitData && IsNewRecord)
         {
            _addingRecord = viewRootRecord.GetTargetRootRecord();
         }

         var age = await Db.CommitAsync(transaction);
         commitHelper.Committed(age, transaction);

         // A negative age from CommitAsync means the commit failed, so the pending add is dropped.
         if (age < 0)
         {
            _addingRecord = null;
            return EditingResult.CommitError(transaction);
         }

         return EditingResult.Success();
      }

      /// <summary>
      /// Disables the header, root grid, position bar and every content pane. The footer buttons
      /// are not changed here.
      /// </summary>
      private void SetEnable(bool enable)
      {
         PositionBar.IsEnabled = enable;
         HeaderGrid.IsEnabled = enable;
         RootRecordGrid.IsEnabled = enable;

         foreach (var item in SubGroupPane.Items)
         {
            if (item is ContentPane pane)
            {
               pane.IsEnabled = enable;
            }
         }
      }

      #region ショートカット処理

      private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
      {
         // A left click with Ctrl+Alt+Shift held is swallowed.
         if (Keyboard.Modifiers == (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift))
         {
            e.Handled = true;
         }
      }

      private void WindowKeyDown(object sender, KeyEventArgs e)
      {
         if (e.Key == Key.Tab)
         {
            var modifierKey = Keyboard.Modifiers;
            // Tab and Shift+Tab move through the card's stops and may be delegated to an item.
            // Other modifier combinations are left to WPF.
            switch (modifierKey)
            {
               case ModifierKeys.None:
                  if (SetNextFocus(true, true))
                  {
                     e.SetHandled();
                  }

                  break;
               case ModifierKeys.Shift:
                  if (SetNextFocus(false, true))
                  {
                     e.SetHandled();
                  }

                  break;
            }
         }
         else if (e.Key == Key.Escape)
         {
            // Escape first closes the position bar popup if one is open; only otherwise does it
            // close the card.
            if (PositionBar.HidePopup())
               return;

            DoClose();
         }
      }

      /// <summary>
      /// 次にカード内でタブで選択するアイテムを設定し、選択する
      /// </summary>
      /// <param name="isNext">true:次を選択。false:前を選択</param>
      /// <param name="canDelegateToItem">カードアイテムが現在と次も持っている場合、アイテムにタブを委譲するかどうか</param>
      /// <returns>true：処理成功、false：処理失敗</returns>
      internal bool SetNextFocus(bool isNext, bool canDelegateToItem = false)
      {
         // When the window itself has focus, the first stop (or the last, going backward) is
         // activated.
         if (Equals(this, Keyboard.FocusedElement))
         {
            var items = GetTabStopItems();

            var tabStopItem = isNext ? items.FirstOrDefault() : items.LastOrDefault();
            tabStopItem?.Activate(isNext);

            return tabStopItem != null;
         }

         ITabStopItem firstItem = null;
         var processNext = false;

         // Walks the stops in the chosen direction and activates the one after the focused stop.
         var items2 = isNext ? GetTabStopItems() : GetTabStopItems().Reverse();
         foreach (var item in items2)
         {
            if (firstItem == null)
            {
               firstItem = item;
            }

            if (processNext)
            {
               item.Activate(isNext);

               return true;
            }

            if (item.IsKeyboardFocusWithin)
            {
               // A focused item that handles Tab itself keeps it, so false is returned and the key
               // stays unhandled.
               if (canDelegateToItem && item.HandleTabInItem)
               {
                  return false;
               }

               processNext = true;
            }
         }

         // Focus was on the last stop, so it wraps around to the first.
         if (processNext)
         {
            firstItem.Activate(isNext);

            return true;
         }

         // Returns false when no stop has focus.
         return false;
      }

      private IEnumerable<ITabStopItem> GetTabStopItems()
      {
         // Order is: editable, visible, enabled card items; then visible, enabled panes that sit
         // in this window, which excludes floating panes; then visible, enabled footer buttons.
         foreach (CardItem cardItem in _cardItemManager.Layouter.GetItems().OfType<CardItem>().Where(i => !i.IsReadOnly))
         {
            var editor = cardItem.EditorElement;
            if (editor.IsVisible && editor.IsEnabled)
            {
               yield return new CardTabStopItem(cardItem);
            }
         }

         foreach (var pane in DockManager.GetPanes(PaneNavigationOrder.VisibleOrder))
         {
            if (pane.IsVisible && IsPaneEnabled(pane) && ReferenceEquals(ControlUtility.FindWindow(pane), this))
            {
               if (pane.Content is ICardRecordsPane item)
               {
                  yield return new RecordsTabStopItem(item);
               }
            }
         }

         foreach (var button in FooterButtonPanel.Children.OfType<Button>())
         {
            if (button.IsVisible && button.IsEnabled)
            {
               yield return new FrameworkTabStopItem(button);
            }
         }
      }

      private static bool IsPaneEnabled(ContentPane pane)
      {
         // A lazy pane is judged by its loaded target when that target is a UIElement, and by its
         // wrapper otherwise.
         var content = pane.Content as UIElement;
         if (content == null)
            return pane.IsEnabled;

         if (!(content is ILazyLoadingPane lazyLoadingPane))
            return content.IsEnabled;

         if (!(lazyLoadingPane.GetTarget() is UIElement target))
            return content.IsEnabled;
            
         return target.IsEnabled;
      }

      /// <summary>
      /// 外部でカードウィンドウを閉じる場合のメソッド
      /// </summary>
      internal void ForciblyClose()
      {
         //Closing時、コミットを促すダイアログを表示するのでイベントハンドラを外しておく
         Closing -= WindowClosing;

         try
         {
            DoClose();
         }
         catch (InvalidOperationException)
         {
            //閉じられない状態の場合は何もしない
         }
      }

      /// <summary>
      /// ディスパッチャー経由でウィンドウを閉じる
      /// </summary>
      private void RequestClose()
      {
         // Closing is deferred to the Dispatcher, and runs only if the window has not closed in
         // the meantime.
         Action action = () =>
         {
            if (!_isClosed)
            {
               DoClose();
            }
         };
         Dispatcher.BeginInvoke(action);
      }

      private void RequestCommitAndClose()
      {
         // Queued after the Closing handler has cancelled. It closes only when the commit
         // succeeded. On failure, the commit error path shows the window again through DoActive.
         Action action = async () =>
         {
            if (_isClosed)
               return;

            await CommitAsync();

            if (_isClosed)
               return;

            if (IsLastCommitSuccess())
            {
               DoClose();
            }
         };
         Dispatcher.BeginInvoke(action);
      }

      private void DoClose()
      {
         // Prevents calling Close again while the Closing handler is running.
         if (_isClosing)
            return;

         Close();
      }

      private async void WindowClosing(object sender, CancelEventArgs e)
      {
         // WPF reads e.Cancel when the handler returns at its first await, so
         // WindowClosingInternal sets Cancel before any await.
         try
         {
            _isClosing = true;
            await WindowClosingInternal(sender, e);
         }
         finally
         {
            _isClosing = false;
         }
      }

      private async Task WindowClosingInternal(object sender, CancelEventArgs e)
      {
         // A commit that is still running cancels the close and hides the window. The close is
         // retried through the Dispatcher only if that commit succeeds.
         if (_inCommiting)
         {
            e.Cancel = true;
            Visibility = Visibility.Hidden;

            await WaitForCommit();
            if (IsLastCommitSuccess())
            {
               RequestClose();
            }

            return;
         }

         if (_hasDataToCommit)
         {
            // No discards and closes, Yes hides the window and commits before closing, and Cancel
            // keeps the window open.
            var result = _uiGlobal.ShowMessage("変更内容を確定しますか？", null, MessageBoxButton.YesNoCancel, this);
            switch (result)
            {
               case MessageBoxResult.No:
                  break;
               case MessageBoxResult.Yes:
                  e.Cancel = true;
                  Visibility = Visibility.Hidden;

                  RequestCommitAndClose();
                  return;
               default:
                  e.Cancel = true;
                  return;
            }
         }

         //編集内容を破棄する
         EndEditMode(true);
      }

      /// <summary>
      /// カードウィンドウを表示する
      /// カードを表示できない場合(非表示中に閉じられた場合)は false
      /// </summary>
      /// <returns></returns>
      public bool ShowCard()
      {
         // False when the window closed while it was hidden.
         if (_isClosed)
            return false;

         Show();
         return true;
      }

      private async void WindowClosed(object sender, EventArgs e)
      {
         // Set first, so queued actions and async continuations stop touching the window.
         _isClosed = true;

         CardRecordListBinder?.ClearBind();

         // Waits for a running commit before releasing the row lock, so the unlock happens after
         // the commit completes.
         if (_inCommiting)
         {
            await WaitForCommit();
         }

         if (_viewRootRecord != null)
         {
            _viewRootRecord.EditUnlockAsync();
         }

         // Link-ref panes are removed and disposed, and the dictionary is cleared.
         foreach (var linkRefRecordsPane in _linkRefRecordsPaneDic.Values)
         {
            ClosePane(linkRefRecordsPane.Target);
         }

         _linkRefRecordsPaneDic.Clear();

         _cardLayoutController.Close();
      }

      #region コミット中処理防止

      /// <summary>
      /// コミット中かどうかのフラグをセットする
      /// </summary>
      /// <param name="on">コミット中の場合 true</param>
      private void SetCommiting(bool on)
      {
         // Writes under the lock, and PulseAll wakes every WaitForCommit loop to re-check the
         // flag.
         lock (_commitingLock)
         {
            _inCommiting = on;
            Monitor.PulseAll(_commitingLock);
         }
      }

      private Task WaitForCommit()
      {
         // Runs on the thread pool so Monitor.Wait does not block the UI thread. The loop
         // re-checks the flag after each pulse.
         return Task.Run(() =>
         {
            lock (_commitingLock)
            {
               while (_inCommiting)
               {
                  Monitor.Wait(_commitingLock);
               }
            }
         });
      }

      #endregion

      private static void ClosePane(ILinkRefRecordsPane pane)
      {
         var contentPane = pane.ContentPane;
         // Switched to RemovePane before Close, so the pane leaves the dock manager and is then
         // disposed.
         contentPane.CloseAction = PaneCloseAction.RemovePane;
         ContentPaneCommands.Close.Execute(null, contentPane);

         pane.Dispose();
      }

      #endregion

      #region レイアウト用

      internal CardPropertyLayoutSharedContent GetCardPropertyLayoutSharedContent()
      {
         // Item content, pane alignment and behavior setting are combined into one shareable
         // layout entry that keeps this layout's name, memo and index.
         var cardRootRecordContent = _cardItemManager.GetContent();
         var panesAlign = CardPanesAligner.GetContent(this);

         return new CardPropertyLayoutSharedContent
         {
            LayoutIndex = LayoutIndex,
            DbDefault = cardRootRecordContent.DbDefault,
            CardPropertyLayout = new CardPropertyLayoutContent
            {
               Name = _layoutHeader?.Name,
               Memo = _layoutHeader?.Memo,
               CardCommon = cardRootRecordContent.CardCommon,
               Detail = cardRootRecordContent.Detail,
               Layout = CardLayoutSharedContent.GetContent(GetLayoutContent(), panesAlign),
               Setting = _behaviorSetting?.GetContent()
            }
         };
      }
      
      public CardLayoutContent GetLayoutContent()
      {
         // Floating panes are temporarily renamed while the layout is captured, and the names are
         // restored when the disposer runs.
         using (FloatingNameChange(DockManager))
         {
            return new CardLayoutContent
            {
               LayoutVersion = CardPropertyLayoutManager.GetLayoutVersion(_layoutContent),
               Window = LayoutKeeper.GetWindowLayoutContent(this),
               PanesLayout = ContentManger.SerializePanesLayout(DockManager),
               ItemsLayout = _cardLayoutController.GetCardItemsLayoutContent(),
               ChildTableLayout = GetChildTableLayoutContent(),
               RefTableLayout = GetRefTableLayoutContent(),
               SavedZoom = _zoomHelper.GetZoom(),
               SavedRootSize = RootScrollViewer.RenderSize,
               Layouter = _cardItemManager.Layouter.GetContent()
            };
         }
      }

      private Dictionary<long, CardTableLayoutContent> GetChildTableLayoutContent()
      {
         var dic = new Dictionary<long, CardTableLayoutContent>();

         foreach (var pane in GetChildRecordsPane())
         {
            // Keyed by band id value, the key used by CardLayoutContent.GetChildTableLayout on
            // restore.
            var layoutContent = pane.GetCardTableLayoutContent(CardTableLayoutContent.HasFieldOrder);

            var key = pane.BandId.Value;
            dic[key] = layoutContent;
         }

         return dic;
      }

      private Dictionary<long, CardTableLayoutContent> GetRefTableLayoutContent()
      {
         var dic = new Dictionary<long, CardTableLayoutContent>();

         foreach (var pane in GetLinkRefRecordsPanes())
         {
            var layoutContent = pane.GetCardTableLayoutContent(CardTableLayoutContent.HasFieldOrder);

            // The key combines table and field through CardLayoutContent.GetRefTableKey.
            var key = GetRefTableKey(pane);
            dic[key] = layoutContent;
         }

         return dic;
      }

      private static long GetRefTableKey(ILinkRefRecordsPane pane)
      {
         return CardLayoutContent.GetRefTableKey(pane.TableId, pane.FieldId);
      }

      private IEnumerable<ChildRecordsPane> GetChildRecordsPane()
      {
         return GetSubPanes<ChildRecordsPane>();
      }

      private IEnumerable<ILinkRefRecordsPane> GetLinkRefRecordsPanes()
      {
         return GetSubPanes<ILinkRefRecordsPane>();
      }

      private IEnumerable<T> GetSubPanes<T>()
      {
         // Yields content that matches T directly, and also unwraps LazyLinkRefRecordsPane to
         // check its target.
         foreach (var pane in ContentManger.GetContentPanes(DockManager))
         {
            var paneContent = pane.Content;
            if (paneContent is T result1)
            {
               yield return result1;
            }

            if (paneContent is LazyLinkRefRecordsPane lazyRefRecordsPane)
            {
               if (lazyRefRecordsPane.Target is T result2)
               {
                  yield return result2;
               }
            }
         }
      }

      private static IDisposable FloatingNameChange(XamDockManager dockManager)
      {
         var actionList = new List<Action>();

         foreach (var pane in ContentManger.GetContentPanes(dockManager))
         {
            if (pane.PaneLocation == PaneLocation.Floating)
            {
               var orgName = pane.Name;
               actionList.Add(() =>
               {
                  pane.Name = orgName;
               });

               // A floating pane gets the "_x" prefix for the capture. The captured action
               // restores the original name afterward.
               pane.Name = "_x" + orgName;
            }
         }

         return new Disposer(() => actionList.ForEach(action => action.Invoke()));
      }

      #endregion

      #region Menu

      private void CreateMenu(ContextMenu menu)
      {
         using (Db.BeginAccessLock())
         {
            // Layout editing gets item and pane layout editing plus zoom entries. The normal menu
            // adds tab visibility, layout reset, layout management and editor info.
            if (IsLayoutEditing)
            {
               MenuData.AddItems(menu,
                             MenuData.MenuLeaf("項目レイアウト編集...", EditItemLayout),
                             MenuData.MenuLeaf("タブの位置・表示タブ指定...", _layoutEditingBundle.EditPanes, () => HasPane()),
                             MenuData.MenuLeaf("タブ内の表示フィールド...", ManageDisplayFields, () => HasPane()),
                             CreateManageFieldWidthMenu("フィールドの表示幅(タブ内)"),
                             new Separator(),
                             MenuData.MenuLeaf(_zoomHelper.GetZoomMenu(), () => _zoomHelper.ChangeZoom(this)),
                             CreateTabZoomMenu("拡大率(タブ)")
               );

               return;
            }

            // The layout name in brackets prefixes the reset entry; it is null, and thus omitted,
            // when unnamed.
            var layoutString = string.IsNullOrEmpty(LayoutName) ? null : "「" + LayoutName + "」";

            MenuData.AddItems(menu,
                          CreateShownTabsMenu("表示タブ"),
                          MenuData.MenuLeaf("タブ内の表示フィールド...", ManageDisplayFields, () => HasPane()),
                          CreateManageFieldWidthMenu("フィールドの表示幅(タブ内)"),
                          new Separator(),
                          MenuData.MenuLeaf(_zoomHelper.GetZoomMenu(), () => _zoomHelper.ChangeZoom(this)),
                          CreateTabZoomMenu("拡大率(タブ)"),
                          new Separator(),
                          MenuData.MenuLeaf(layoutString + "初期レイアウトに戻す", InitLayout),
                          MenuData.MenuLeaf("レイアウト管理...", ManageLayout),
                          new Separator(),
                          MenuData.MenuLeaf("更新情報", ShowEditUserInfo)
            );
         }
      }

      private bool HasPane()
      {
         return DockManager.GetPanes(PaneNavigationOrder.ActivationOrder).Any();
      }

      private void ManageDisplayFields()
      {
         var manager = new CardPanesFieldDisplayHelper(_uiGlobal, this);
         manager.ShowSetting();
      }

      private void ShowEditUserInfo()
      {
         var rootRecord = _viewRootRecord?.GetTargetRootRecord();
         // For a new card, rootRecord may be null, and then no editor is passed.
         var window = new EditUserInfoWindow(_uiGlobal, Main.SpaceId, rootRecord?.Editor)
         {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
         };

         window.ShowDialog();
      }

      private MenuItem CreateShownTabsMenu(string text)
      {
         var topMenuItem = MenuData.MenuBranch(text);
         var hasChild = false;

         foreach (var pane in ContentManger.GetContentPanes(DockManager))
         {
            // Each entry toggles its pane, and its check state follows the pane's Visibility at
            // display time.
            var childMenuItem = MenuData.MenuLeaf($"{pane.Header}",
                                                  () => SwitchTabVisible(pane),
                                                  () => true,
                                                  () => pane.Visibility == Visibility.Visible);

            topMenuItem.Items.Add(childMenuItem);
            hasChild = true;
         }

         // With no panes, a disabled placeholder entry is shown.
         if (!hasChild)
         {
            topMenuItem.IsEnabled = false;
            topMenuItem.Items.Add(MenuData.MenuLeaf("(なし)", () => { }, () => false));
         }

         return topMenuItem;
      }

      private MenuItem CreateShownTabFieldsMenu(string text)
      {
         var topMenuItem = MenuData.MenuBranch(text);
         var hasChild = false;

         foreach (var pane in ContentManger.GetContentPanes(DockManager))
         {
            // A hidden pane gets a disabled entry. Panes whose content gives no menu are left out.
            var childMenuItem = pane.IsVisible ? CreateShownFieldsMenu(pane.Content) : new MenuItem() { IsEnabled = false };
            if (childMenuItem != null)
            {
               childMenuItem.Header = $"{pane.Header}";
               topMenuItem.Items.Add(childMenuItem);

               hasChild = true;
            }
         }

         if (!hasChild)
         {
            topMenuItem.IsEnabled = false;
            topMenuItem.Items.Add(MenuData.MenuLeaf("(なし)", () => { }, () => false));
         }

         return topMenuItem;
      }

      private MenuItem CreateShownFieldsMenu(object paneContent)
      {
         // Child panes use their band's fields, and link-ref panes use the referencing table's
         // fields.
         if (paneContent is ChildRecordsPane childPane)
         {
            var childTable = childPane.Table;
            var band = childTable.Schema.GetBand(childPane.BandId);
            return DataGridHelper.CreateVisibleFieldsMenu(childTable, childPane.DataGrid, _uiGlobal.GlobalSetting, band);
         }

         if (paneContent is LazyLinkRefRecordsPane refPane && refPane.Target is LinkRefRecordsPane linkPane)
         {
            var refTable = Db.GetTable(linkPane.TableId);
            return DataGridHelper.CreateVisibleFieldsMenu(refTable, linkPane.DataGrid, _uiGlobal.GlobalSetting);
         }

         return null;
      }

      private MenuItem CreateManageFieldWidthMenu(string text)
      {
         var topMenuItem = MenuData.MenuBranch(text);
         var hasChild = false;

         foreach (var pane in ContentManger.GetContentPanes(DockManager))
         {
            var tabName = $"{pane.Header}";
            var childMenuItem = MenuData.MenuLeaf(tabName, () => ManageFieldWidth(pane.Content, tabName));

            topMenuItem.Items.Add(childMenuItem);
            hasChild = true;
         }

         if (!hasChild)
         {
            topMenuItem.IsEnabled = false;
            topMenuItem.Items.Add(MenuData.MenuLeaf("(なし)", () => { }, () => false));
         }

         return topMenuItem;
      }

      private RecordId GetLastRecordId()
      {
         using (Db.BeginAccessLock())
         {
            // Returns the default id when the table has no records.
            return _table.GetAllRecordIdList().LastOrDefault();
         }
      }

      private void ManageFieldWidth(object paneContent, string tabName)
      {
         if (paneContent is ChildRecordsPane childPane)
         {
            var controller = childPane.GetFieldWidthController();
            // A new card has no record of its own, so the table's last record is used as a sample
            // for the child widths.
            var displayRecordsId = (RecordId.IsEmpty) ? GetLastRecordId() : RecordId;
            var individualChildBandInfo = new FieldWidthChildBandInfo(childPane.Band, displayRecordsId);
            var displayRecords = new DisplayRecords(Table, displayRecordsId.IsEmpty ? RecordId.EmptyArray : new[] { displayRecordsId });

            ShowFieldWidthSettingWindow(controller, tabName, individualChildBandInfo, displayRecords);
         }
         else if (paneContent is LazyLinkRefRecordsPane refPane)
         {
            var controller = refPane.GetFieldWidthController();
            var displayRecords = refPane.GetDisplayRecords();

            ShowFieldWidthSettingWindow(controller, tabName, null, displayRecords);
         }
      }

      private void ShowFieldWidthSettingWindow(DataGridFieldWidthController fieldWidthController, string tabName,
                                               FieldWidthChildBandInfo individualChildBandInfo = null, DisplayRecords displayRecords = null)
      {
         // The explanation names the table, the layout (when named) and the tab whose widths
         // change.
         var explain = $"「{Table.Name}」カード{LayoutNameDisplay}の「{tabName}」タブのフィールド幅を変更します。";

         var window = new FieldWidthSettingWindow(_uiGlobal, explain, Main.LayoutKeeper, fieldWidthController, individualChildBandInfo, displayRecords)
         {
            Owner = ControlUtility.FindWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
         };

         window.ShowDialog();
      }

      private MenuItem CreateTabZoomMenu(string text)
      {
         var topMenuItem = MenuData.MenuBranch(text);
         var hasChild = false;

         foreach (var pane in ContentManger.GetContentPanes(DockManager))
         {
            // Only record panes are listed, each with its current zoom percentage.
            if (!(pane.Content is ICardRecordsPane cardRecordsPane))
               continue;

            var childMenuItem = MenuData.MenuLeaf($"{pane.Header}：{cardRecordsPane.Zoom}%", cardRecordsPane.ShowZoomWindow);

            topMenuItem.Items.Add(childMenuItem);
            hasChild = true;
         }

         if (!hasChild)
         {
            topMenuItem.IsEnabled = false;
            topMenuItem.Items.Add(MenuData.MenuLeaf("(なし)", () => { }, () => false));
         }

         return topMenuItem;
      }

      private void SwitchTabVisible(UIElement contentPane)
      {
         //メニューからの切り替えではメッセージを表示しないようにするブロック
         using (_showTabClosedMessageBlock.Guard())
         {
            // Toggling under the block keeps ShowTabClosedMessage silent for this change.
            contentPane.Visibility = contentPane.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
         }
      }

      internal void SetTabVisible(UIElement contentPane, bool isVisible)
      {
         //メニューからの切り替えではメッセージを表示しないようにするブロック
         using (_showTabClosedMessageBlock.Guard())
         {
            contentPane.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
         }
      }

      private void InitLayout()
      {
         // Refused while edits are pending. Otherwise the card closes with a request to reopen the
         // same layout index in its initial state.
         if (_hasDataToCommit)
         {
            _uiGlobal.ShowMessage("編集中です。まず、編集を確定して下さい。");
            return;
         }

         ReopeningRequest = new CardReopeningRequest(LayoutIndex, true);
         DoClose();
      }

      internal void SwitchLayout(int layoutIndex)
      {
         if (_hasDataToCommit)
         {
            _uiGlobal.ShowMessage("編集中です。まず、編集を確定して下さい。", "レイアウト切り替え");
            return;
         }

         // Same as InitLayout, but requests the given layout index without the reset flag.
         ReopeningRequest = new CardReopeningRequest(layoutIndex, false);
         DoClose();
      }

      private void ManageLayout()
      {
         MainWindow.Menu.OpenCardLayoutManagementWindow();
      }

      /* 下はデバッグ用メニューです */
      [Conditional("DEBUG")]
      private void AddDebugMenu(ContextMenu menu)
      {
         // Conditional("DEBUG") removes calls to this method from builds without the DEBUG symbol.
         MenuData.AddItems(menu,
                       new Separator(),
                       MenuData.MenuLeaf("レイアウトダンプ", DumpLayoutInfoFunc),
                       MenuData.MenuLeaf("項目ダンプ", DumpItemsInfoFunc)
         );
      }

      private void DumpItemsInfoFunc()
      {
         DumpItemsInfo();
      }

      [Conditional("DEBUG")]
      private void DumpItemsInfo()
      {
      }

      private void DumpLayoutInfoFunc()
      {
         DumpLayoutInfo();
      }

      [Conditional("DEBUG")]
      private void DumpLayoutInfo()
      {
      }

      private static string GetPositionStr(FrameworkElement element, Window window)
      {
         // Hidden elements return "(hide)". Otherwise the result is the top-left point relative to
         // the window, plus the render width and height.
         if (!element.IsVisible)
            return "(hide)";

         var point = element.TranslatePoint(new Point(0, 0), window);
         var size = element.RenderSize;
         return $"({point}) w:{size.Width}, h:{size.Height}";
      }

      #endregion Menu

      public void SetZoomDataGrids(int zoom)
      {
         // The same zoom is applied to every child pane and every link-ref pane's target.
         foreach (var childRecordsPane in _childRecordsPaneDic.Values)
         {
            childRecordsPane.SetZoom(zoom);
         }

         foreach (var lazyRecordsPane in _linkRefRecordsPaneDic.Values)
         {
            lazyRecordsPane.Target.SetZoom(zoom);
         }
      }

      internal void ApplyZoom(int zoom)
      {
         // Lays the root items out again at the given zoom.
         var viewArg = new CardLayoutViewArg(zoom, true);
         _cardLayoutController.UpdateLayout(viewArg);
      }

      /// <summary>
      /// CardWindow のサイズを変更
      /// </summary>
      internal void AdjustWindowSize(Size rootScrollViewerSize)
      {
         // The stored root size is updated first, so the relayout with no zoom change uses it. The
         // explanation pane then follows the new size.
         _cardLayoutController.SetRootScrollViewerSize(rootScrollViewerSize);

         var viewArg = new CardLayoutViewArg(null, true);
         _cardLayoutController.UpdateLayout(viewArg);

         _layoutEditingBundle?.UpdateExplanationPaneLocation();
      }
   }
}
