/*
 * Implements a paging bar for a data grid that moves the current page through an
 * ITablePageSupporter. It lays out Previous/Next, First/Last, two select buttons and a row of
 * middle page buttons to fit the pane's width. Callers run the public Initialize first to hand
 * over the grid, the UI context and the page-button action, then Setup to attach the supporter and
 * subscribe to its record-collection changes. Nothing is drawn until Prepare has measured the
 * fixed button widths once the pane is loaded, visible and laid out. After that, UpdateUi rebuilds
 * the bar on resize or data change, and each page change goes through ChangeCurrentPage, which
 * also moves the grid to its first record.
 */
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Ribbon;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace Main.MainPanes.RecordList
{
    /// <summary>
    /// PageControlPane.xaml の相互作用ロジック
    /// </summary>
    public partial class PageControlPane : UserControl
    {
        #region Fields

        /// <summary>
        /// Page size Setup uses when no count is given; the reset button of
        /// RecordCountSettingWindow also writes this value.
        /// </summary>
        public const int DefaultRecordsPerPage = 100;

        private UiGlobal _uiGlobal = null;

        private XamDataGrid _dataGrid = null;

        private Action _pageButtonAction = null;

        private ITablePageSupporter _tablePageSupporter = null;

        /// <summary>
        /// Set once by Prepare; until then UpdateUi returns at once, because the widths below are
        /// still zero.
        /// </summary>
        private bool _prepared = false;

        /// <summary>
        /// Space reserved for Previous and Next, taken as twice the Previous button's width and
        /// subtracted from the area before page buttons are laid out.
        /// </summary>
        private double _fixedButtonsWidth = 0;

        private double _selectButtonWidth = 0;

        /// <summary>
        /// Width of a page button without its text, measured from FirstButton against the text "1";
        /// PageButtonList builds each page button's width from this plus the measured text width.
        /// </summary>
        private double _buttonBaseWidth = 0;

        #endregion

        #region Constructor

        public PageControlPane()
        {
            InitializeComponent();
            // Zero margins keep each ButtonTool's ActualWidth equal to the space it takes, which
            // the width arithmetic relies on.
            SetupButton(PageButton, PreviousButton, FirstButton, LeftSelectButton, RightSelectButton, LastButton, NextButton);

            PageButton.Click += (a, b) => _pageButtonAction?.Invoke();

            PreviousButton.Click += (a, b) => MovePage(-1);
            NextButton.Click += (a, b) => MovePage(1);

            // Half of int.MinValue / int.MaxValue is used so that adding the current page in
            // MovePage cannot overflow; the far-out page number is handed to SetCurrentPage as is.
            FirstButton.Click += (a, b) => MovePage(int.MinValue / 2);
            LastButton.Click += (a, b) => MovePage(int.MaxValue / 2);

            LeftSelectButton.Click += PageSelectButtonClick;
            RightSelectButton.Click += PageSelectButtonClick;

            // Saved so MouseLeave can restore the background the grid had before the pointer
            // entered.
            var baseGridBrush = BaseGrid.Background;

            BaseGrid.MouseEnter += (a, b) =>
            {
                BaseGrid.Background = Brushes.Transparent;
            };
            BaseGrid.MouseLeave += (a, b) =>
            {
                BaseGrid.Background = baseGridBrush;
            };

            BaseGrid.MouseWheel += BaseGridMouseWheel;

            // In the designer the constructor stops here, so no load, visibility or size logic
            // runs.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            Loaded += PaneLoaded;
            IsVisibleChanged += PaneIsVisibleChanged;
            SizeChanged += PaneSizeChanged;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Must run after layout, since ActualWidth is zero before the buttons are measured; the
        /// flag makes later calls no-ops.
        /// </summary>
        private void Prepare()
        {
            if (_prepared)
            {
                return;
            }
            _prepared = true;

            // Next is counted with the same width as Previous.
            _fixedButtonsWidth = PreviousButton.ActualWidth * 2;

            _selectButtonWidth = LeftSelectButton.ActualWidth;

            var firstButtonTextWidth = GetTextWidth(FirstButton, FirstButton.FontWeight, "1");
            _buttonBaseWidth = FirstButton.ActualWidth - firstButtonTextWidth;
        }

        private void PaneIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Initialize();
        }

        private void PaneLoaded(object sender, RoutedEventArgs e)
        {
            Initialize();
        }

        /// <summary>
        /// Runs on both Loaded and visibility changes. It goes on only the first time the pane is
        /// loaded and visible and the page button already has a non-zero width, so Prepare reads
        /// real sizes.
        /// </summary>
        private void Initialize()
        {
            if (_prepared || !IsVisible || !IsLoaded)
            {
                return;
            }

            if (PageButton.ActualWidth <= 0)
            {
                return;
            }

            Prepare();

            UpdateUi();
        }

        private static void SetupButton(params ButtonTool[] buttons)
        {
            foreach (var button in buttons)
            {
                button.Margin = new Thickness(0);
            }
        }

        /// <summary>
        /// Measures text with the control's font family, style, stretch and size but a
        /// caller-chosen weight, at one pixel per device-independent unit.
        /// </summary>
        private static double GetTextWidth(Control control, FontWeight fontWeight, string text)
        {
            var formattedText = new FormattedText
                                    (text,
                                     System.Globalization.CultureInfo.CurrentCulture,
                                     FlowDirection.LeftToRight,
                                     new Typeface(control.FontFamily, control.FontStyle, fontWeight, control.FontStretch),
                                     control.FontSize,
                                     control.Foreground,
                                     1);

            return formattedText.Width;
        }

        /// <summary>
        /// Given to PageButtonList as its measuring function, so all middle buttons are measured
        /// with FirstButton's font.
        /// </summary>
        private double GetButtonTextWidth(FontWeight fontWeight, string text)
        {
            return GetTextWidth(FirstButton, fontWeight, text);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Drops any earlier supporter and unsubscribes it, so an old table no longer triggers
        /// UpdateUi; Setup must follow to attach a new one.
        /// </summary>
        public void Initialize(UiGlobal uiGlobal, XamDataGrid dataGrid, Action pageButtonAction)
        {
            _uiGlobal = uiGlobal;

            _dataGrid = dataGrid;

            _pageButtonAction = pageButtonAction;

            if (_tablePageSupporter != null)
            {
                _tablePageSupporter.RecordCollectionChanged -= SupporterRecordCollectionChanged;
                _tablePageSupporter = null;
            }
        }

        /// <summary>
        /// Sets the page size on the supporter before subscribing; a null recordsPerPage means
        /// DefaultRecordsPerPage.
        /// </summary>
        public void Setup(ITablePageSupporter tablePageSupporter, int? recordsPerPage)
        {
            _tablePageSupporter = tablePageSupporter;

            tablePageSupporter.SetRecordsInPage(recordsPerPage ?? DefaultRecordsPerPage);

            tablePageSupporter.RecordCollectionChanged += SupporterRecordCollectionChanged;
        }

        #endregion

        #region UI event handlers

        private void SupporterRecordCollectionChanged(object sender, EventArgs e)
        {
            UpdateUi();
        }

        private static ButtonTool CreateButtonTool()
        {
            var button = new ButtonTool();
            button.VerticalAlignment = VerticalAlignment.Center;
            SetupButton(button);

            return button;
        }

        private void PaneSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateUi();
        }

        /// <summary>
        /// Wheel up goes one page back and wheel down one page forward; a zero delta does nothing.
        /// </summary>
        private void BaseGridMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta > 0)
            {
                MovePage(-1);
                return;
            }
            if (e.Delta < 0)
            {
                MovePage(1);
                return;
            }
        }

        #endregion

        #region UI construct

        private double GetAreaWidth()
        {
            return ContentGrid.ActualWidth;
        }

        /// <summary>
        /// Rebuilds the whole bar. Pages are zero-based, so a max page of 0 means a single page and
        /// the pane is hidden while keeping its layout space.
        /// </summary>
        internal void UpdateUi()
        {
            if (!_prepared)
            {
                return;
            }

            if (_tablePageSupporter == null)
            {
                return;
            }

            var tablePage = _tablePageSupporter.GetTablePage();

            if (tablePage.GetMaxPage() == 0)
            {
                Visibility = Visibility.Hidden;
                return;
            }
            Visibility = Visibility.Visible;

            // Space left for page and select buttons once Previous and Next are taken out.
            var areaWidth = GetAreaWidth() - _fixedButtonsWidth;

            var buttonList = new PageButtonList(areaWidth, tablePage, _buttonBaseWidth, GetButtonTextWidth);

            // First/Last buttons and the select columns are hidden first; AdjustButtons then
            // reopens only those that fit.
            InitializeButtons();

            var maxPage = tablePage.GetMaxPage();

            PreviousButton.IsEnabled = tablePage.CurrentPage > 0;
            NextButton.IsEnabled = tablePage.CurrentPage < maxPage;

            // Leftover width AdjustButtons can spend; removing middle buttons from the list gives
            // width back to it.
            var restWidth = areaWidth - buttonList.GetWholeWidth();
            AdjustButtons(buttonList, maxPage, restWidth);

            MiddlePagesPanel.Children.Clear();

            buttonList.AddButtonsTo(MiddlePagesPanel.Children, CreateButtonTool, ChangeCurrentPage);
        }

        /// <summary>
        /// Decides which of the First/Last and select buttons appear. If the middle list reaches
        /// neither page 0 nor maxPage, both sides get a select button and a page button; otherwise
        /// only the side that is missing does. Each item is made to fit by removing middle items,
        /// and RemoveItem returning zero or less means none are left. At that point the remaining
        /// items stay hidden, so select buttons, tried first, win space over First/Last.
        /// </summary>
        private void AdjustButtons(PageButtonList pageButtonList, int maxPage, double restWidth)
        {
            // Example: restWidth 10 and select width 30; items are removed until restWidth reaches
            // at least 30, then the column gets star width and 30 is taken off restWidth.
            bool ShowSelectButton(ColumnDefinition definition, PageButtonList.RemoveMode mode)
            {
                while (restWidth < _selectButtonWidth)
                {
                    var width = pageButtonList.RemoveItem(mode);
                    if (width <= 0)
                    {
                        return false;
                    }

                    restWidth += width;
                }

                definition.Width = new GridLength(1, GridUnitType.Star);
                restWidth -= _selectButtonWidth;

                return true;
            };

            bool ShowPageButton(ContentControl button, int page, PageButtonList.RemoveMode mode)
            {
                var width = pageButtonList.GetButtonWidth(page, false);

                while (restWidth < width)
                {
                    var removedWidth = pageButtonList.RemoveItem(mode);
                    if (removedWidth <= 0)
                    {
                        return false;
                    }

                    restWidth += removedWidth;
                }

                button.Content = PageButtonInfo.GetPageText(page);
                button.Visibility = Visibility.Visible;
                restWidth -= width;

                return true;
            }

            // Whether the middle list already contains page 0 and the last page; these decide
            // which sides need a First/Last button.
            var firstShown = pageButtonList.FirstInfo.Page == 0;
            var lastShown = pageButtonList.LastInfo.Page == maxPage;

            if (!firstShown && !lastShown)
            {
                if (!ShowSelectButton(RightSelectDefinition, PageButtonList.RemoveMode.Auto))
                {
                    return;
                }

                if (!ShowSelectButton(LeftSelectDefinition, PageButtonList.RemoveMode.Auto))
                {
                    return;
                }
                if (!ShowPageButton(LastButton, maxPage, PageButtonList.RemoveMode.Auto))
                {
                    return;
                }
                ShowPageButton(FirstButton, 0, PageButtonList.RemoveMode.Auto);
                return;
            }

            if (!firstShown)
            {
                if (!ShowSelectButton(LeftSelectDefinition, PageButtonList.RemoveMode.FromFirst))
                {
                    return;
                }
                ShowPageButton(FirstButton, 0, PageButtonList.RemoveMode.FromFirst);
                return;
            }

            if (!lastShown)
            {
                if (!ShowSelectButton(RightSelectDefinition, PageButtonList.RemoveMode.FromLast))
                {
                    return;
                }

                ShowPageButton(LastButton, maxPage, PageButtonList.RemoveMode.FromLast);
                return;
            }
        }

        private void InitializeButtons()
        {
            FirstButton.Visibility = Visibility.Hidden;
            LastButton.Visibility = Visibility.Hidden;

            LeftSelectDefinition.Width = new GridLength(0);
            RightSelectDefinition.Width = new GridLength(0);
        }

        /// <summary>
        /// Adds an offset to the current page and passes the sum on; nothing happens when the
        /// supporter has no table page.
        /// </summary>
        private void MovePage(int diffPage)
        {
            var tablePage = _tablePageSupporter.GetTablePage();
            if (tablePage == null)
            {
                return;
            }

            var newPage = tablePage.CurrentPage;
            newPage += diffPage;

            ChangeCurrentPage(newPage);
        }

        /// <summary>
        /// Does nothing for the current page. Otherwise it moves the grid to its first record, so
        /// the new page is shown from the top, but only when the supporter accepts the page.
        /// </summary>
        private void ChangeCurrentPage(int page)
        {
            if (_tablePageSupporter.GetTablePage().CurrentPage == page)
            {
                return;
            }

            if (!_tablePageSupporter.SetCurrentPage(page))
            {
                return;
            }

            DataPresenterCommands.RecordFirstOverall.Execute(null, _dataGrid);
        }

        #endregion

        #region Page selection window

        /// <summary>
        /// Shows the selection dialog modally, centred on the owning window; only an OK result
        /// passes its zero-based page on.
        /// </summary>
        private void PageSelectButtonClick(object sender, RoutedEventArgs e)
        {
            var tablePage = _tablePageSupporter.GetTablePage();

            var selectWindow = new PageSelectionWindow(_uiGlobal, tablePage);
            selectWindow.Owner = ControlUtility.FindWindow(this);
            selectWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            if (!selectWindow.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            ChangeCurrentPage(selectWindow.Page);
        }

        #endregion
    }
}
