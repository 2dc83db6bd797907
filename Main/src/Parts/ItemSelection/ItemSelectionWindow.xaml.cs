/*
 * Shows a popup list of items that the user ticks by clicking, filtered by a search text and a
 * deleted-items checkbox. ShowPopup binds an IItemSelectionView to the grid, applies the filter
 * and places the window at a target element. Losing focus (outside context menus and popups),
 * pressing Escape or a close request hides the window, detaches the data source and closes the
 * view. Positioning runs one call at a time, and the vertical position stays fixed until 500 ms
 * after showing or until the first filter change.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using UiSupporting.DataGrid;
using UiSupporting.Expander;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using WpfControl = System.Windows.Controls.Control;

namespace Main.Parts.ItemSelection
{
    /// <summary>
    /// ItemSelectionWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ItemSelectionWindow
    {
        /// <summary>
        /// Set when SetWindowLocation is called while another call holds the guard, so the running
        /// call loops once more and applies the newest size or target.
        /// </summary>
        private bool _retrySetWindowLocation;
        /// <summary>
        /// Guards SetWindowLocation across its awaits so that only one positioning run is in
        /// progress at a time.
        /// </summary>
        private readonly NonReentrantBlock _windowLocationBlock = new NonReentrantBlock();
        /// <summary>
        /// True from ShowPopup until the post-show delay or a filter update; while true,
        /// positioning passes leftOnly.
        /// </summary>
        private bool _locationInitializing = true;
        /// <summary>
        /// Read in WindowClosing: while true, a close is cancelled and the window is only hidden,
        /// so the same instance can be shown again.
        /// </summary>
        public bool IsAlive { get; private set; } = true;

        public ItemSelectionWindow(string itemTypeName, bool isDeletableItem = false)
        {
            InitializeComponent();
            ShowInTaskbar = false;

            ControlUtility.SetupDataGrid(ListDataGrid, DataGridSettingMode.Base);
            ListDataGrid.AutoFit = true;

            SetupLayout(ListDataGrid.FieldLayouts, itemTypeName);

            // Deleted items start visible; when the checkbox is collapsed, this checked state
            // still keeps them visible because UpdateFilter reads it.
            ShowDeletedItemCheckBox.IsChecked = true;

            if (!isDeletableItem)
            {
                ShowDeletedItemCheckBox.Visibility = Visibility.Collapsed;
            }

            IsVisibleChanged += WindowIsVisibleChanged;
            LostKeyboardFocus += WindowKeyLostKeyboardFocus;
            KeyDown += WindowKeyDown;
            Closing += WindowClosing;
            SearchTextBox.TextChanged += (a,b) => { UpdateFilter(); };
            ShowDeletedItemCheckBox.Checked += (a,b) => { UpdateFilter(); };
            ShowDeletedItemCheckBox.Unchecked += (a,b) => { UpdateFilter(); };
            BaseGrid.SizeChanged += BaseGridSizeChanged;

            // Uses the preview event so the toggle happens before the grid processes the click.
            ListDataGrid.PreviewMouseLeftButtonDown += ListDataGridPreviewMouseLeftButtonDown;
        }

        private static void SetupLayout(FieldLayoutCollection fieldLayouts, string itemTypeName)
        {
            FieldLayout fieldLayout = new FieldLayout();

            DataGridFieldSet<IItemSelectionViewRecord> fieldSet = new DataGridFieldSet<IItemSelectionViewRecord>(fieldLayout.Fields, false);
            {
                Field nameField = fieldSet.CreateField(nameof(IItemSelectionViewRecord.Name), null);
                nameField.Label = itemTypeName;
            }
            {
                // Collapsed so the record filter in UpdateRecordFilter can use it without showing
                // a column.
                Field isHiddenField = fieldSet.CreateField(nameof(IItemSelectionViewRecord.IsHidden), null);
                isHiddenField.Visibility = Visibility.Collapsed;
            }

            fieldLayouts.Add(fieldLayout);
        }

        public UIElement TargetElement { get; private set; }

        private void WindowKeyLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Focus moving between controls inside the window does not hide it.
            if (IsKeyboardFocusWithin)
            {
                return;
            }

            if (Keyboard.FocusedElement is DependencyObject element)
            {
                System.Windows.Controls.ContextMenu contextMenu = ControlUtility.GetAncestorFromType<System.Windows.Controls.ContextMenu>(element, false);
                if (contextMenu != null)
                {
                    return;
                }

                // コンボボックスのポップアップでフォーカスが外れるケースを回避
                System.Windows.Controls.Primitives.Popup popup = ControlUtility.GetAncestorFromType<System.Windows.Controls.Primitives.Popup>(element, false);
                if (popup != null)
                {
                    return;
                }
            }

            // Hiding is queued at Loaded priority instead of running inside the focus event.
            Action action = HidePopup;
            Dispatcher.BeginInvoke(action, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void BaseGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetWindowLocation();
        }

        private void ListDataGridPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            IItemSelectionViewRecord viewRecord = GetViewRecord(e.OriginalSource as DependencyObject);
            if (viewRecord == null)
            {
                return;
            }

            // Toggles on every left press over a cell; presses elsewhere are ignored because
            // GetViewRecord returns null.
            viewRecord.IsChecked = !viewRecord.IsChecked;
        }

        private static IItemSelectionViewRecord GetViewRecord(DependencyObject source)
        {
            if (source == null)
            {
                return null;
            }

            // Walks up from the clicked visual to its cell, so clicks on headers or scrollbars
            // yield null.
            CellValuePresenter cell = Infragistics.Windows.Utilities.GetAncestorFromType(source, typeof(CellValuePresenter), true) as CellValuePresenter;
            if (cell == null)
            {
                return null;
            }

            // Maps a nested record to its top-level DataRecord, whose DataItem is the view record.
            DataRecord record = cell.Record.UltimateParentRecord as DataRecord;
            if (record == null)
            {
                return null;
            }

            return record.DataItem as IItemSelectionViewRecord;
        }

        private void UpdateFilter()
        {
            IItemSelectionView viewTable = GetViewTable();
            if (viewTable == null)
            {
                return;
            }
            // Any filter change ends the initial phase, so later resizes may also move the window
            // vertically.
            TopFixedLocationMode();

            string searchPattern = SearchTextBox.Text;
            bool limitingString = !string.IsNullOrEmpty(searchPattern);
            bool showDeletedItem = ShowDeletedItemCheckBox.IsChecked.GetValueOrDefault();

            // Deleted items are checked first, so the search text is not applied to them. Example:
            // with deleted items hidden and search "ab", a live "cab" stays visible, a live "xyz"
            // is hidden, and a deleted "abc" is hidden. Contains here is case-sensitive.
            foreach (IItemSelectionViewRecord record in viewTable.GetList())
            {
                bool isHidden = false;
                if (!showDeletedItem && record.IsDeleted)
                {
                    isHidden = true;
                }
                else if (limitingString && !record.Name.Contains(searchPattern))
                {
                    isHidden = true;
                }

                record.IsHidden = isHidden;
            }

            // Index 0 is the single layout added by SetupLayout.
            UpdateRecordFilter(ListDataGrid.FieldLayouts[0]);

            // Raised after the IsHidden values change, since the visible set has changed.
            viewTable.NotifyAllMembersAreCheckedChanged();
        }

        private void UpdateRecordFilter(FieldLayout fieldLayout)
        {
            RecordFilterCollection recordFilters = fieldLayout.RecordFilters;
            // Cleared first so repeated calls do not stack duplicate filters.
            recordFilters.Clear();

            RecordFilter recordFilter = new RecordFilter { FieldName = nameof(IItemSelectionViewRecord.IsHidden) };
            recordFilter.Conditions.Add(new ComparisonCondition(ComparisonOperator.NotEquals, true));
            recordFilters.Add(recordFilter);
        }

        private IItemSelectionView GetViewTable()
        {
            return ListDataGrid.DataSource as IItemSelectionView;
        }

        private void SetupHelp(HelpMessageItem helpItem)
        {
            if (helpItem == null)
            {
                FootHelpLink.Visibility = Visibility.Collapsed;
                return;
            }

            FootHelpLink.Text = helpItem.Label;
            FootHelpLink.SetHelp(helpItem.Message);
            FootHelpLink.Visibility = Visibility.Visible;
        }

        public void ShowPopup(Window ownerWindow, UIElement targetElement, IItemSelectionView viewTable)
        {
            // A second call while the window is shown is ignored and keeps the current view.
            if (Visibility == Visibility.Visible)
            {
                return;
            }

            SetupHelp(viewTable.HelpMessageItem);

            // Must come before UpdateFilter, which reads the view back through GetViewTable and
            // does nothing when it is null.
            ListDataGrid.DataSource = viewTable;

            UpdateFilter();

            TargetElement = targetElement;

            // Reset so the positioning done while the window is being shown keeps the vertical
            // placement fixed.
            _locationInitializing = true;
            SetWindowLocation();

            Visibility = Visibility.Visible;
        }

        private void HidePopup()
        {
            Visibility = Visibility.Hidden;
            TargetElement = null;

            // The view is read before DataSource is cleared so that it can still be closed after
            // being detached.
            IItemSelectionView viewTable = GetViewTable();
            ListDataGrid.DataSource = null;

            if (viewTable == null)
            {
                return;
            }

            viewTable.Close();
        }

        private async void WindowIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible)
            {
                return;
            }

            // The handler is async void, so it returns at once, and the initial phase ends 500 ms
            // after the window becomes visible.
            await Task.Delay(500);
            TopFixedLocationMode();
        }

        private void TopFixedLocationMode()
        {
            _locationInitializing = false;
        }

        private async void SetWindowLocation()
        {
            if (TargetElement == null)
            {
                return;
            }

            // A call that arrives during an await or the loop below only sets the retry flag
            // instead of running alongside.
            if (_windowLocationBlock.IsRunning)
            {
                _retrySetWindowLocation = true;
                return;
            }

            using (_windowLocationBlock.Guard())
            {
                // Waits while any element holds mouse capture, polling every 100 ms, and gives up
                // if the popup is hidden meanwhile (TargetElement cleared).
                while (Mouse.Captured != null)
                {
                    await Task.Delay(100);

                    if (TargetElement == null)
                    {
                        return;
                    }
                }

                // Read once, so retries in the loop use the same mode.
                bool verticalMovable = !_locationInitializing;

                // Repeats while calls arrived during positioning, and stops after the first pass
                // that sets no retry.
                do
                {
                    _retrySetWindowLocation = false;
                    ControlUtility.SetWindowLocation(this, TargetElement, leftOnly: !verticalMovable);
                } while (_retrySetWindowLocation);
            }
        }

        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Close raises Closing, which hides the window instead while IsAlive is true.
                Close();
            }
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            if (IsAlive)
            {
                // The close is cancelled and the popup is hidden, so the window object survives
                // for later ShowPopup calls.
                e.Cancel = true;
                HidePopup();
            }
        }
    }
}
