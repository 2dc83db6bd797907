/*
 * One item of the aggregate panel: a button with the field's layered name, a button with the
 * aggregate type in parentheses, and a text box holding the formatted result. Choosing from the
 * name or type menu asks AggregateManager, under the database access lock, to replace the item; on
 * success the pane swaps in the new item, resets its value format and refreshes its labels.
 * Hovering over the result box asks the owning AggregatePane to open its shared hover popup, whose
 * buttons call back into AddAggregateTypeMenus and ShowFormatSettingMenu or remove the pane. The
 * text box is filled only when UpdateResult is called.
 */
using CommonData;
using DataStructure;
using DataStructure.Aggregate;
using DataStructure.Serialization;
using Infragistics.Windows.Ribbon;
using Main.Data;
using Main.FieldDefinition.Number;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.Menu;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UtilitiesLib;
using DataFormat = DataStructure.DataFormat;

namespace Main.Parts.Aggregate
{
    public partial class AggregateItemPane : UserControl
    {
        /// <summary>
        /// Table the item's field is looked up in; its Db supplies the access lock taken around
        /// every field lookup and replacement.
        /// </summary>
        private readonly ITable _table;

        private readonly AggregateManager _aggregateManager;

        private readonly AggregatePane _aggregatePane;

        /// <summary>
        /// Replaced whenever the item is replaced, and changed in place by SetFormat and the custom
        /// number dialog; stays null when the pane was built for a missing field.
        /// </summary>
        private ICellValueFormat _valueFormat;

        private IDatabase Db => _table.Db;

        public AggregateItem AggregateItem { get; private set; }

        /// <summary>
        /// Fixed at construction: true when the field can't be found or the item reports itself
        /// missing. Such a pane gets no value format and ignores clicks on the name button and
        /// requests for the type menu.
        /// </summary>
        public bool IsNotExist { get; }

        public AggregateItemPane(ITable table, AggregateItem item, ICellValueFormat valueFormat, AggregateManager aggregateManager, AggregatePane aggregatePane)
        {
            InitializeComponent();
            _table = table;
            _aggregateManager = aggregateManager;
            AggregateItem = item;
            _aggregatePane = aggregatePane;

            var field = table.GetField(item.FieldId);
            if (field == null || item.IsNotExist)
            {
                IsNotExist = true;
            }
            else
            {
                // The caller's format wins, then the item's initial format for this table, then a
                // default format, so _valueFormat is never null for an existing field.
                _valueFormat = valueFormat ?? item.GetInitialValueFormat(table) ?? new CellValueFormat();
                UpdateTargetName(field);
            }
            // Runs even for a missing field, so the type label is always filled.
            UpdateAggregateTypeName(item.AggregateType);

            TargetTextButton.Click += TargetTextButtonClick;
            AggregateTypeTextButton.Click += AggregateTypeTextButtonClick;
            // The resizer needs the box's rendered width, so it is set up only once the box has
            // loaded.
            ContentTextBox.Loaded += ContentTextBoxLoaded;
            var target = ContentTextBox;
            // All three handlers go through the owning pane, which holds one hover popup shared by
            // every item. The popup is requested on every mouse move as well as on entry, not only
            // when the pointer enters.
            target.MouseEnter += (a, b) => aggregatePane.OpenPopup(this, target);
            target.MouseMove += (a, b) => aggregatePane.OpenPopup(this, target);
            target.MouseLeave += (a, b) => aggregatePane.ClosePopup(this);
        }

        /// <summary>
        /// Walks up the parent chain from the element under the mouse. The popup opens only if the
        /// result box is reached before this pane itself, so hovering the name or type buttons
        /// opens nothing. AggregatePane.KeyStateChanged calls this when the hide key is released.
        /// </summary>
        public void ShowPopup(DependencyObject mouseElement)
        {
            var popupTarget = ContentTextBox;
            for (var obj = mouseElement; obj != null; obj = Infragistics.Windows.Utilities.GetParent(obj))
            {
                if (obj == this)
                {
                    break;
                }
                if (obj == popupTarget)
                {
                    _aggregatePane.OpenPopup(this, popupTarget);
                    break;
                }
            }
        }

        /// <summary>
        /// Re-reads the field by id; AggregatePane.UpdateTargetNames calls this for each pane while
        /// it holds the access lock.
        /// </summary>
        internal void UpdateTargetName()
        {
            var field = _table.GetField(AggregateItem.FieldId);
            UpdateTargetName(field);
        }

        private void UpdateTargetName(IField field)
        {
            // Parent names are joined with "/"; a field that can't be found shows "-".
            TargetTextButton.Text = field?.GetLayeredName("/") ?? "-";
        }

        private void UpdateAggregateTypeName(AggregateType aggregateType)
        {
            var name = AggregateItem.GetAggregateTypeName(aggregateType);
            AggregateTypeTextButton.Text = "(" + name + ")";
        }

        /// <summary>
        /// Reads FieldId.Value and _valueFormat, so it expects a pane for an existing field;
        /// AggregatePane.ItemAdded keeps only such panes.
        /// </summary>
        public AggregateItemContent GetContent()
        {
            return new AggregateItemContent
            {
                Field = AggregateItem.FieldId.Value,
                AggregateType = AggregateItem.AggregateType,
                DataFormat = _valueFormat.DataFormat,
                CustomNumberFormat = CustomNumberFormatContent.GetInstance(_valueFormat.CustomNumberFormat),
            };
        }

        private void TargetTextButtonClick(object sender, EventArgs e)
        {
            if (IsNotExist)
            {
                return;
            }
            // The callback runs later, when a field is picked. The current aggregate type is first
            // adjusted to the new field's actual data type, and that adjusted type is what gets
            // shown.
            OpenTargetMenu(_table, field =>
            {
                using (Db.BeginAccessLock())
                {
                    var aggregateType = AggregateItem.GetAdjustedAggregateType(field.GetActualDataType());
                    var newAggregateItem = _aggregateManager.ReplaceAggregateItem(AggregateItem, field, aggregateType);
                    // A null result means the manager refused the replacement, and the pane then
                    // keeps its old item, format and labels.
                    if (newAggregateItem == null)
                    {
                        return;
                    }
                    AggregateItem = newAggregateItem;
                    // The old format was chosen for the old field, so it is reset from the new
                    // item instead of being kept.
                    _valueFormat = newAggregateItem.GetInitialValueFormat(_table) ?? new CellValueFormat();
                    UpdateTargetName(field);
                    UpdateAggregateTypeName(aggregateType);
                }
            });
        }

        /// <summary>
        /// Shared with AggregatePane's add button. The menu is built while the lock is held and
        /// opened after the lock is released.
        /// </summary>
        public static void OpenTargetMenu(ITable table, Action<IField> menuAction)
        {
            var menu = new ContextMenu();
            using (table.Db.BeginAccessLock())
            {
                var band = table.GetRootBand();
                AddTargetMenus(menu.Items, band, menuAction);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Recursive: each field of the band becomes a leaf, then each child band becomes a submenu
        /// built the same way. For example, a root with fields A and B and a child band C holding
        /// field D gives A, B, a separator, and C containing D.
        /// </summary>
        private static void AddTargetMenus(ItemCollection menuItems, IBand band, Action<IField> menuAction)
        {
            foreach (var field in band.GetFields())
            {
                var menuItem = new MenuItem { Header = field.Name };
                var field0 = field;
                menuItem.Click += (a, b) => menuAction(field0);
                menuItems.Add(menuItem);
            }

            // One separator goes before the first child band only, and none is added when the band
            // has no children.
            var isFirstBand = true;
            foreach (var subBand in band.GetChildren())
            {
                if (isFirstBand)
                {
                    menuItems.Add(new Separator());
                    isFirstBand = false;
                }

                var bandMenuItem = new MenuItem { Header = subBand.Name };
                AddTargetMenus(bandMenuItem.Items, subBand, menuAction);
                menuItems.Add(bandMenuItem);
            }
        }

        private void AggregateTypeTextButtonClick(object sender, EventArgs e)
        {
            var menu = new ContextMenu();
            AddAggregateTypeMenus(menu);
            menu.IsOpen = true;
        }

        /// <summary>
        /// Fills a menu supplied by the caller, either this pane's type button or the hover popup's
        /// menu button. The menu is left empty when the field is missing.
        /// </summary>
        internal void AddAggregateTypeMenus(ContextMenu menu)
        {
            if (IsNotExist)
            {
                return;
            }
            var field = GetField();
            if (field == null)
            {
                return;
            }

            var items = new List<object>();
            DataGridHelper.AddAggregateMenu(items, field, AggregateItem.AggregateType, _aggregateManager, aggregateType =>
            {
                using (Db.BeginAccessLock())
                {
                    var newAggregateItem = _aggregateManager.ReplaceAggregateItem(AggregateItem, field, aggregateType);
                    if (newAggregateItem == null)
                    {
                        return;
                    }
                    AggregateItem = newAggregateItem;
                    _valueFormat = newAggregateItem.GetInitialValueFormat(_table) ?? new CellValueFormat();
                    UpdateAggregateTypeName(aggregateType);
                    // Records the chosen type for this field, and AggregatePane.OpenTargetMenu
                    // reads it back the next time the same field is added. The target name is not
                    // refreshed here because the field itself doesn't change.
                    _aggregatePane.DefaultSettingKeeper.SetAggregateType(field, aggregateType);
                }
            });
            menu.AddItems(items.ToArray());
        }

        /// <summary>
        /// Takes the access lock itself, so callers outside a lock can use it.
        /// </summary>
        private IField GetField()
        {
            using (_table.Db.BeginAccessLock())
            {
                return _table.GetField(AggregateItem.FieldId);
            }
        }

        private void ContentTextBoxLoaded(object sender, RoutedEventArgs args)
        {
            // Unsubscribes first so that only one resizer is added, even though WPF can raise
            // Loaded again.
            ContentTextBox.Loaded -= ContentTextBoxLoaded;
            var isResizing = false;
            // During a drag the width is pinned to the current width and MinWidth is cleared so
            // the box can shrink. When the drag ends, the dragged width becomes the new MinWidth
            // and Width is cleared again so the box can still grow with its text.
            var resizer = new Resizer
            {
                Target = ContentTextBox,
                BeginAction = () =>
                {
                    isResizing = true;
                    ContentTextBox.Width = ContentTextBox.ActualWidth;
                    ContentTextBox.ClearValue(MinWidthProperty);
                },
                EndAction = () =>
                {
                    isResizing = false;
                    ContentTextBox.MinWidth = ContentTextBox.ActualWidth;
                    ContentTextBox.ClearValue(WidthProperty);
                },
            };
            MainPanel.Children.Add(resizer);
            // Outside a drag, MinWidth only ratchets up. For example, with MinWidth 80, text that
            // widens the box to 120 raises MinWidth to 120, and later shorter text leaves it at
            // 120, so only a drag can make the box narrower.
            ContentTextBox.SizeChanged += (o, e) =>
            {
                if (!isResizing && e.WidthChanged)
                {
                    if (ContentTextBox.MinWidth < e.NewSize.Width)
                    {
                        ContentTextBox.MinWidth = e.NewSize.Width;
                    }
                }
            };
            // The first rendered width becomes the starting minimum.
            ContentTextBox.MinWidth = ContentTextBox.ActualWidth;
        }

        /// <summary>
        /// Returns false for a missing item, and AggregatePane.UpdateResult then removes this pane.
        /// The text is cleared before that happens.
        /// </summary>
        public bool UpdateResult()
        {
            if (AggregateItem.IsNotExist)
            {
                ContentTextBox.Text = "";
                return false;
            }
            // The format is adjusted to the item's current result type before the text is
            // formatted, and the adjusted format is kept.
            _valueFormat = CellValueFormat.Correct(_valueFormat, AggregateItem.ResultDataType);
            ContentTextBox.Text = AggregateItem.GetResultString(_valueFormat);
            return true;
        }

        /// <summary>
        /// Only the Number and DateTime result types get entries; any other type opens an empty
        /// menu. Nothing opens at all when the field is missing.
        /// </summary>
        public void ShowFormatSettingMenu()
        {
            if (GetField() == null)
            {
                return;
            }

            var dataType = AggregateItem.ResultDataType;
            var menu = new ContextMenu();
            switch (dataType)
            {
                case DataType.Number:
                    AddNumberFormatMenu(menu);
                    break;

                case DataType.DateTime:
                    AddDateTimeFormatMenu(menu.Items);
                    break;
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// The custom entry opens the dialog instead of switching the format directly, so a
        /// cancelled dialog leaves the format unchanged.
        /// </summary>
        private void AddNumberFormatMenu(ContextMenu menu)
        {
            menu.AddItems(
                CreateMenuItem("標準書式", DataFormat.None),
                CreateMenuItem("カスタム書式...", DataFormat.CustomNumber, OpenCustomNumberDialog));
        }

        private void AddDateTimeFormatMenu(ItemCollection items)
        {
            // One entry for each supported DateTime format, labelled by its NameAttribute name.
            var formats = DataTypeDefines.GetSupportFormats(DataType.DateTime);
            foreach (var format in formats)
            {
                var name = NameAttribute.GetName(format);
                var menuItem = CreateMenuItem(name, format);
                items.Add(menuItem);
            }
        }

        /// <summary>
        /// By default, choosing the entry sets this format. The predicate compares against whatever
        /// _valueFormat holds when it is evaluated, not when the menu was built.
        /// </summary>
        private MenuItem CreateMenuItem(string name, DataFormat format, Action action = null)
        {
            return MenuMaker.Leaf(name, action ?? (() => SetFormat(format)), null, () => format == _valueFormat.DataFormat);
        }

        private void SetFormat(DataFormat format)
        {
            // Changes the shared format object in place, and UpdateResult then re-formats the
            // text, adjusting the format if it needs to.
            _valueFormat.DataFormat = format;
            UpdateResult();
        }

        private void OpenCustomNumberDialog()
        {
            // The dialog starts from the current custom format, or from a new one if none is set
            // yet.
            var window = new CustomNumberFormatSettingWindow
            {
                Owner = this.FindWindow(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CustomNumberFormat = _valueFormat.CustomNumberFormat ?? new CustomNumberFormat(),
            };
            if (!window.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            // Only an accepted dialog stores the new custom format and switches the display to
            // CustomNumber.
            _valueFormat.CustomNumberFormat = window.CustomNumberFormat;
            SetFormat(DataFormat.CustomNumber);
        }
    }
}
