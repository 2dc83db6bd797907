/*
 * Turns a GridSplitter into a toggle that can collapse and restore one neighbouring row or column
 * of its parent Grid. On Loaded it takes its orientation from its Grid row or column. It then
 * either applies layout queued by SetLayoutContent or records the current size and applies
 * IsOpened. IsOpened changes only collapse or restore the panel after that first Loaded pass has
 * set _isInitialized. _oldLength carries the last visible size between CloseSubPanel,
 * SaveGridLength, OpenSubPanel and the layout snapshot methods.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UiSupporting.GridSplitter
{
    public class GridSplitterEx : System.Windows.Controls.GridSplitter
    {
        /// <summary>
        /// Defaults to true, so a splitter with no setting starts with its sub panel shown.
        /// </summary>
        public static readonly DependencyProperty IsOpenedProperty = DependencyProperty.Register("IsOpened", typeof(bool), typeof(GridSplitterEx), new PropertyMetadata(true, OnIsOpenedChanged));

        private const int SplitterSize = 2;

        /// <summary>
        /// Last length seen while the sub panel had a visible size; OpenSubPanel writes it back.
        /// </summary>
        private GridLength _oldLength;

        private GridSplitterExPopup _popup;

        private bool _isInitialized;

        /// <summary>
        /// Layout queued by SetLayoutContent before Loaded; LoadedHandler runs it once in place of
        /// the default setup.
        /// </summary>
        private Action _initAction;

        public Orientation Orientation { get; private set; }

        public Grid ParentGrid => Parent as Grid;

        public bool IsLargerSub { get; set; }

        public bool ShowChangeButton { get; set; }

        public bool IsOpened
        {
            get
            {
                return (bool)GetValue(IsOpenedProperty);
            }
            set
            {
                SetValue(IsOpenedProperty, value);
            }
        }

        private static void OnIsOpenedChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            GridSplitterEx gridSplitterEx = (GridSplitterEx)obj;
            // Before Loaded, the row and column definitions are not yet resolved, so changes only
            // take effect through LoadedHandler.
            if (gridSplitterEx._isInitialized)
            {
                object newValue = args.NewValue;
                if (newValue is bool)
                {
                    if ((bool)args.NewValue)
                    {
                        gridSplitterEx.OpenSubPanel();
                    }
                    else
                    {
                        gridSplitterEx.CloseSubPanel();
                    }
                }
            }
        }

        public GridSplitterEx()
        {
            IsLargerSub = true;
            ShowChangeButton = false;
            base.IsTabStop = false;
            Loaded += LoadedHandler;
            MouseEnter += MouseEnterHandler;
        }

        private void LoadedHandler(object sender, RoutedEventArgs e)
        {
            int row = GetRow();
            int column = GetColumn();
            // A splitter in row 0 or column 0 has no row or column on its minus side, so only an
            // index above zero selects an orientation; rows are checked first.
            if (row > 0)
            {
                base.HorizontalAlignment = HorizontalAlignment.Stretch;
                base.VerticalAlignment = VerticalAlignment.Center;
                base.Height = 2.0;
                Orientation = Orientation.Horizontal;
            }
            else if (column > 0)
            {
                base.HorizontalAlignment = HorizontalAlignment.Center;
                base.VerticalAlignment = VerticalAlignment.Stretch;
                base.Width = 2.0;
                Orientation = Orientation.Vertical;
            }
            if (_initAction != null)
            {
                _initAction();
                _initAction = null;
            }
            else
            {
                // Enforced saving records the opposite panel's length when the sub panel starts
                // collapsed, so reopening still has a size to restore.
                SaveGridLength(enforced: true);
                if (IsOpened)
                {
                    OpenSubPanel();
                }
                else
                {
                    CloseSubPanel();
                }
            }
            // On the first layout pass while loaded and visible, IsOpened is synced to the panel's
            // real size, covering a panel that was collapsed by other means.
            bool firstUpdate = true;
            ParentGrid.LayoutUpdated += delegate
            {
                if (firstUpdate && IsLoaded && ParentGrid.IsVisible)
                {
                    firstUpdate = false;
                    IsOpened = IsSubOpened();
                }
            };
            // Loaded can fire again when the element is re-added to a tree; unhooking keeps the
            // setup to a single run.
            Loaded -= LoadedHandler;
            _isInitialized = true;
        }

        private void MouseEnterHandler(object sender, MouseEventArgs e)
        {
            // Records the current size before the popup opens, so a toggle made from it restores
            // the size seen on hover.
            SaveGridLength();
            GetPopup().ShowPopup();
        }

        public int GetRow()
        {
            return GetIntValue(Grid.RowProperty);
        }

        public int GetColumn()
        {
            return GetIntValue(Grid.ColumnProperty);
        }

        private int GetIntValue(DependencyProperty property)
        {
            object value = GetValue(property);
            if (!(value is int))
            {
                // A missing or non-int value counts as row or column 0.
                return 0;
            }
            return (int)value;
        }

        private GridSplitterExPopup GetPopup()
        {
            // Created on first hover and then reused for the splitter's lifetime.
            return _popup ?? (_popup = new GridSplitterExPopup(this));
        }

        private RowDefinition GetRowDefinition(bool isSub = true)
        {
            // The sub panel lies after the splitter when IsLargerSub is true, before it otherwise;
            // isSub false picks the other side. Example: splitter in row 2 with IsLargerSub true
            // gives sub row 3 and other row 1.
            int num = ((IsLargerSub == isSub) ? 1 : (-1));
            return ParentGrid.RowDefinitions[GetRow() + num];
        }

        private ColumnDefinition GetColumnDefinition(bool isSub = true)
        {
            int num = ((IsLargerSub == isSub) ? 1 : (-1));
            return ParentGrid.ColumnDefinitions[GetColumn() + num];
        }

        private void OpenSubPanel(bool enforced = false)
        {
            // Without enforced, an already visible panel keeps its current size rather than being
            // reset to _oldLength.
            if (!enforced && IsSubOpened())
            {
                return;
            }
            if (Orientation == Orientation.Horizontal)
            {
                GetRowDefinition().Height = _oldLength;
            }
            else
            {
                GetColumnDefinition().Width = _oldLength;
            }
        }

        private void CloseSubPanel()
        {
            // Saving before zeroing keeps the size to restore; a panel already at zero is left
            // alone so _oldLength is not lost.
            if (IsSubOpened())
            {
                SaveGridLength();
                if (Orientation == Orientation.Horizontal)
                {
                    RowDefinition rowDefinition = GetRowDefinition();
                    GridLength height = rowDefinition.Height;
                    // An Auto length carries no size, so it is changed to zero pixels; Star and
                    // Pixel panels keep their unit.
                    rowDefinition.Height = new GridLength(0.0, (height.GridUnitType == GridUnitType.Auto) ? GridUnitType.Pixel : height.GridUnitType);
                }
                else
                {
                    ColumnDefinition columnDefinition = GetColumnDefinition();
                    GridLength width = columnDefinition.Width;
                    columnDefinition.Width = new GridLength(0.0, (width.GridUnitType == GridUnitType.Auto) ? GridUnitType.Pixel : width.GridUnitType);
                }
            }
        }

        private bool IsSubOpened()
        {
            if (Orientation == Orientation.Horizontal)
            {
                return GetRowDefinition().ActualHeight > 0.0;
            }
            return GetColumnDefinition().ActualWidth > 0.0;
        }

        private void SaveGridLength(bool enforced = false)
        {
            if (Orientation == Orientation.Horizontal)
            {
                RowDefinition rowDefinition = GetRowDefinition();
                // Only a row with visible height is recorded, since a collapsed row would store a
                // zero length.
                if (rowDefinition.ActualHeight > 0.0)
                {
                    _oldLength = rowDefinition.Height;
                }
                else if (enforced)
                {
                    _oldLength = GetRowDefinition(isSub: false).Height;
                }
            }
            else
            {
                ColumnDefinition columnDefinition = GetColumnDefinition();
                if (columnDefinition.ActualWidth > 0.0)
                {
                    _oldLength = columnDefinition.Width;
                }
                else if (enforced)
                {
                    _oldLength = GetColumnDefinition(isSub: false).Width;
                }
            }
        }

        public GridSplitterExLayoutContent GetLayoutContent()
        {
            GridSplitterExLayoutContent gridSplitterExLayoutContent = new GridSplitterExLayoutContent
            {
                Orientation = Orientation,
                IsLargerSub = IsLargerSub,
                ShowChangeButton = ShowChangeButton,
                IsOpened = IsOpened
            };
            // The Grid indexer throws ArgumentOutOfRangeException when the neighbour row or column
            // does not exist; in that case no snapshot is produced.
            try
            {
                SaveGridLength();
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
            gridSplitterExLayoutContent.SetGridLength(_oldLength);
            return gridSplitterExLayoutContent;
        }

        public void SetLayoutContent(GridSplitterExLayoutContent layoutContent)
        {
            if (layoutContent == null)
            {
                return;
            }
            // Setting IsOpened may already open or close the panel through OnIsOpenedChanged using
            // the earlier _oldLength. The enforced open then reapplies the stored length anyway.
            // When closing, the stored length is assigned after CloseSubPanel, because
            // CloseSubPanel saves the current size over _oldLength.
            Action value = delegate
            {
                Orientation = layoutContent.Orientation;
                IsLargerSub = layoutContent.IsLargerSub;
                ShowChangeButton = layoutContent.ShowChangeButton;
                IsOpened = layoutContent.IsOpened;
                if (IsOpened)
                {
                    _oldLength = layoutContent.GetGridLength();
                    OpenSubPanel(enforced: true);
                }
                else
                {
                    CloseSubPanel();
                    _oldLength = layoutContent.GetGridLength();
                }
            };
            // Before Loaded, the grid neighbours cannot be resolved yet, so the action is deferred
            // to LoadedHandler.
            if (_isInitialized)
            {
                value();
            }
            else
            {
                _initAction = value;
            }
        }

        [Conditional("DEBUG")]
        private void VerifySetting()
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                if (Orientation == Orientation.Horizontal)
                {
                    GetRowDefinition(isSub: false);
                    GetRowDefinition();
                }
                else
                {
                    GetColumnDefinition(isSub: false);
                    GetColumnDefinition();
                }
            }
        }
    }
}
