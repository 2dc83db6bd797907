/*
 * Panel hosting one AggregateItemPane per aggregate item; it collapses while it holds none.
 * Initialize must run before the panel is used: it supplies the UiGlobal, the table and the
 * AggregateManager, and it builds the shared hover popup. The popup's type, format and delete
 * buttons act on _targetPane, the item pane that last opened it. OpenTargetMenu only asks the
 * manager to add an item and creates no pane itself, while SetContent calls ItemAdded directly for
 * each item the manager accepts. UpdateResult refreshes every pane and drops panes whose item no
 * longer exists.
 */
using DataStructure;
using DataStructure.Aggregate;
using DataStructure.Util;
using Main.Data;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UiSupporting;
using UiSupporting.DragMove;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;

namespace Main.Parts.Aggregate
{
    public partial class AggregatePane : UserControl, IHoverPopupKeyStateListener
    {
        /// <summary>
        /// Handles dragging of AggregateItemPane elements; each pane is registered with its
        /// MainBorder in ItemAdded.
        /// </summary>
        private readonly DragMoveManager _dragMoveManager;

        private UiGlobal _uiGlobal;

        private ITable _table;

        private AggregateManager _aggregateManager;

        private MenuButton _menuButton;

        private Infragistics.Windows.Ribbon.ButtonTool _settingButton;

        private Infragistics.Windows.Ribbon.ButtonTool _deleteButton;

        private readonly HoverPopup _hoverPopup = new HoverPopup();

        /// <summary>
        /// Item pane that most recently opened the hover popup; the popup buttons' handlers act on
        /// it.
        /// </summary>
        private AggregateItemPane _targetPane;

        private IDatabase Db => _table.Db;

        private MainContainer Main => _uiGlobal.Container<MainContainer>();

        private HoverPopupKeyState PopupKeyState => _uiGlobal.HoverPopupKeyState;

        internal DefaultSettingKeeper DefaultSettingKeeper => Main.DefaultSettingKeeper;

        public AggregatePane()
        {
            InitializeComponent();
            _dragMoveManager = new DragMoveManager(typeof(AggregateItemPane));
            // Collapses the panel right away, since it has no item panes yet.
            UpdateVisibility();
            AddButton.Click += (a, b) => OpenTargetMenu();
        }

        public void Initialize(UiGlobal uiGlobal, ITable table, AggregateManager aggregateManager)
        {
            _uiGlobal = uiGlobal;
            _table = table;
            _aggregateManager = aggregateManager;

            // The three popup buttons are created once here, and their handlers dispatch to
            // _targetPane.
            _menuButton = _hoverPopup.AddMenuButton(CreateAggregateTypeMenu, "集計種類");
            _settingButton = _hoverPopup.AddButtonTool(uiGlobal.FindStyle("SettingIconStyle"), SettingButtonClick, "書式設定");
            _deleteButton = _hoverPopup.AddButtonTool(uiGlobal.FindStyle("DeleteIconStyle"), DeleteButtonClick, "削除");

            // The panel is registered for hide-key notifications only while it is loaded.
            Loaded += (a, b) => PopupKeyState.SetPopup(this);
            Unloaded += (a, b) => PopupKeyState.UnsetPopup(this);
        }

        public AggregateContent GetContent()
        {
            return new AggregateContent
            {
                Items = GetItemPanes().Select(GetItemContent).ToArray(),
            };
        }

        private static AggregateItemContent GetItemContent(AggregateItemPane pane)
        {
            return pane.GetContent();
        }

        /// <summary>
        /// Null content or a null item list changes nothing and does not clear the panel. Without
        /// explicitInitialize, the loaded items are appended to the existing ones.
        /// </summary>
        public void SetContent(AggregateContent aggregateContent, bool explicitInitialize)
        {
            var items = aggregateContent?.Items;
            if (items == null)
            {
                return;
            }
            
            if (explicitInitialize)
            {
                ClearItems();
            }
            using (Db.BeginAccessLock())
            using (_aggregateManager.BeginAdd())
            {
                // One IdCreator maps the field numbers of all loaded items. An item is skipped
                // without notice if its field doesn't resolve or the manager refuses it.
                var idCreator = new IdCreator(Db);
                foreach (var item in items)
                {
                    var field = item.GetField(_table, idCreator);
                    if (field != null)
                    {
                        var aggregateItem = _aggregateManager.AddAggregateItem(field, item.AggregateType);
                        if (aggregateItem != null)
                        {
                            var valueFormat = item.GetValueFormat();
                            ItemAdded(_table, aggregateItem, valueFormat);
                        }
                    }
                }
            }
        }

        public void OpenTargetMenu()
        {
            AggregateItemPane.OpenTargetMenu(_table, field =>
            {
                using (Db.BeginAccessLock())
                {
                    // The remembered type for this field is used only if it suits the field's
                    // actual data type; otherwise the manager's overload without a type is called.
                    var aggregateType = DefaultSettingKeeper.GetAggregateType(field);
                    if (aggregateType != null && CanAggregate(field, aggregateType.Value))
                    {
                        _aggregateManager.AddAggregateItem(field, aggregateType.Value);
                    }
                    else
                    {
                        _aggregateManager.AddAggregateItem(field);
                    }
                }
            });
        }

        private static bool CanAggregate(IField field, AggregateType aggregateType)
        {
            var dataType = field.GetActualDataType();
            return AggregateManager.CanAggregate(dataType, aggregateType);
        }

        /// <summary>
        /// Hide key pressed: the popup is force-closed. Released: the pane under the mouse, if any,
        /// re-checks whether the pointer is over its result box and reopens the popup if so.
        /// </summary>
        public void KeyStateChanged(bool isHideKeyOn)
        {
            if (isHideKeyOn)
            {
                ClosePopupForced();
                return;
            }
            
            var mousePosition = Mouse.GetPosition(this);
            var target = this.InputHitTest(mousePosition) as DependencyObject;
            if (target == null)
            {
                return;
            }

            var itemPane = target.GetAncestorFromType<AggregateItemPane>(false);
            itemPane?.ShowPopup(target);
        }

        public void OpenPopup(AggregateItemPane itemPane, FrameworkElement element)
        {
            // While the hide key is held, no popup opens and _targetPane keeps its previous value.
            if (PopupKeyState.IsHideKeyOn)
            {
                return;
            }
            _targetPane = itemPane;
            _hoverPopup.Open(element);
        }

        public void ClosePopup(AggregateItemPane itemPane)
        {
            if (!_hoverPopup.IsOpen)
            {
                return;
            }
            _hoverPopup.Close();
        }

        public void ClosePopupForced()
        {
            _hoverPopup.Close(true);
        }

        private void CreateAggregateTypeMenu(ContextMenu menu)
        {
            _targetPane.AddAggregateTypeMenus(menu);
        }

        private void SettingButtonClick(object sender, RoutedEventArgs e)
        {
            // The popup is force-closed before the format menu opens for _targetPane.
            ClosePopupForced();
            _targetPane.ShowFormatSettingMenu();
        }

        private void DeleteButtonClick(object sender, RoutedEventArgs e)
        {
            ClosePopupForced();
            RemoveItem(_targetPane);
        }

        private void ClearItems()
        {
            // Takes a snapshot with ToArray because RemoveItem removes children from MainPanel
            // while the loop runs.
            var itemPanes = GetItemPanes().ToArray();
            foreach (var itemPane in itemPanes)
            {
                RemoveItem(itemPane);
            }
        }

        private void RemoveItem(AggregateItemPane itemPane)
        {
            // The item is removed from the manager first, then its pane is taken out of the panel.
            _aggregateManager.RemoveAggregateItem(itemPane.AggregateItem);
            RemoveItemPane(itemPane);
        }

        public void ItemAdded(ITable table, AggregateItem item, ICellValueFormat valueFormat = null)
        {
            var itemPane = new AggregateItemPane(table, item, valueFormat, _aggregateManager, this);
            // A pane built for a missing field is dropped without being shown.
            if (itemPane.IsNotExist)
            {
                return;
            }

            _dragMoveManager.AddElement(itemPane, itemPane.MainBorder);
            // Inserts after the last existing item pane, so children of other types keep their
            // place.
            var index = GetNextIndex<AggregateItemPane>(MainPanel.Children);
            MainPanel.Children.Insert(index, itemPane);
            UpdateVisibility();
        }

        private void RemoveItemPane(AggregateItemPane pane)
        {
            MainPanel.Children.Remove(pane);
            UpdateVisibility();
        }

        /// <summary>
        /// Scans backwards for the last child of type T. For example, with children [pane, pane, X]
        /// the last pane is at 1, so 2 is returned and the new pane goes before X; with no panes
        /// the index reaches -1 and 0 is returned.
        /// </summary>
        private static int GetNextIndex<T>(UIElementCollection collection)
        {
            var index = collection.Count - 1;
            for (; index >= 0; index--)
            {
                if (collection[index] is T)
                {
                    break;
                }
            }
            return index + 1;
        }

        private void UpdateVisibility()
        {
            Visibility = GetItemPanes().Any() ? Visibility.Visible : Visibility.Collapsed;
        }

        public void UpdateTargetNames()
        {
            // One lock is held across the renaming of all panes.
            using (Db.BeginAccessLock())
            {
                foreach (var itemPane in GetItemPanes())
                {
                    itemPane.UpdateTargetName();
                }
            }
        }

        public void UpdateResult()
        {
            // Takes a snapshot because failed panes are removed during the loop; they leave the
            // panel only, not the manager.
            var itemPanes = GetItemPanes().ToArray();
            foreach (var itemPane in itemPanes)
            {
                if (!itemPane.UpdateResult())
                {
                    RemoveItemPane(itemPane);
                }
            }
        }

        private IEnumerable<AggregateItemPane> GetItemPanes()
        {
            return MainPanel.Children.OfType<AggregateItemPane>();
        }
    }
}
