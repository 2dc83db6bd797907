using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Infragistics.Windows.DockManager;
using Main.Card.Item.Layouter;
using Main.Card.LayoutManagement;
using UtilitiesLib;
using UtilitiesLib.Log;

namespace Main.Card
{
    /// <summary>
    /// Drives the layout of a card's record part: hands the size of the record area to the
    /// <see cref="CardItemLayouter"/>, finishes each layout after WPF has rendered it and fits the
    /// window to the laid-out items where the behaviour setting allows it.
    /// </summary>
    internal class CardLayoutController
    {
        private static readonly Logger Log = Logger.Get(nameof(CardLayoutController));

        private readonly Window _window;
        private readonly ScrollViewer _rootScrollViewer;
        private readonly Grid _rootGrid;
        private readonly CardItemLayouter _layouter;
        private readonly CardZoomHelper _zoomHelper;

        private CardBehaviorSetting _behaviorSetting = new CardBehaviorSetting(null);
        private int _resizeGuardCount;
        private bool _isClosed;
        private bool _heightAdjustRequested;
        private Size _pendingRootSize = Size.Empty;
        private double _lastWindowWidth = double.NaN;
        private bool _isSizeKnown;

        /// <summary>
        /// False keeps the window size as the user sets it (the layout editor).
        /// </summary>
        public bool AllowWindowSizeAutoAdjust { get; set; } = true;

        public CardLayoutController(Window window, XamDockManager dockManager, ScrollViewer rootScrollViewer, Grid rootGrid,
            CardItemLayouter layouter, CardZoomHelper zoomHelper, CardLayoutViewArg viewArg)
        {
            _window = window;
            _rootScrollViewer = rootScrollViewer;
            _rootGrid = rootGrid;
            _layouter = layouter;
            _zoomHelper = zoomHelper;

            _layouter.LayoutController = this;
            if (viewArg?.Zoom is { } zoom)
            {
                _zoomHelper.SetZoom(zoom);
            }

            _rootScrollViewer.SizeChanged += RootScrollViewerSizeChanged;
            _rootGrid.LayoutUpdated += RootGridLayoutUpdated;
        }

        public bool AllowWindowWidthAutoAdjust()
        {
            return AllowWindowSizeAutoAdjust && _behaviorSetting.WindowWidthAutoAdjust;
        }

        public bool AllowWindowHeightAutoAdjust()
        {
            return AllowWindowSizeAutoAdjust && _behaviorSetting.WindowHeightAutoAdjust;
        }

        public void SetBehaviorSetting(CardBehaviorSetting setting, bool updateLayout)
        {
            _behaviorSetting = setting ?? new CardBehaviorSetting(null);
            if (updateLayout)
            {
                UpdateLayout(new CardLayoutViewArg(null, true));
            }
        }

        /// <summary>
        /// While the returned object is not disposed, size changes of the record area start no
        /// layout (the caller is changing sizes itself).
        /// </summary>
        public IDisposable ResizeGuard()
        {
            _resizeGuardCount++;
            return new Disposer(() => _resizeGuardCount--);
        }

        /// <summary>
        /// Sizes the window so that the record area gets the given size, and lays the items out
        /// for it. An empty size changes nothing. Before the window is shown the size is applied
        /// on the first size change of the record area.
        /// </summary>
        public void SetRootScrollViewerSize(Size size)
        {
            if (size.IsEmpty || size.Width <= 0 || size.Height <= 0)
                return;

            _layouter.SetSize(size, _zoomHelper, true);

            if (_rootScrollViewer.ActualWidth > 0 && _rootScrollViewer.ActualHeight > 0)
            {
                ResizeWindowForRoot(size);
            }
            else
            {
                _pendingRootSize = size;
            }
        }

        /// <summary>
        /// Applies the zoom of the argument, if any, and lays all items out again.
        /// </summary>
        public void UpdateLayout(CardLayoutViewArg viewArg)
        {
            if (_isClosed)
                return;

            if (viewArg?.Zoom is { } zoom)
            {
                _zoomHelper.SetZoom(zoom);
            }

            var size = GetRootSize();
            if (size.Width > 0 && size.Height > 0)
            {
                _isSizeKnown = true;
                _layouter.Rearrange(size, _zoomHelper);
            }
        }

        /// <summary>
        /// Fits the window height to the items again after something around them changed height.
        /// </summary>
        public void RequestWindowHeightAutoAdjust()
        {
            if (_isClosed || !AllowWindowHeightAutoAdjust() || _heightAdjustRequested)
                return;

            _heightAdjustRequested = true;
            _window.Dispatcher.BeginInvoke(new Action(() =>
            {
                _heightAdjustRequested = false;
                if (_isClosed || _layouter.IsLayouting || !_window.IsLoaded)
                    return;
                var adjustResult = new SizeAdjustResult();
                AdjustWindowHeight(adjustResult);
            }), DispatcherPriority.Loaded);
        }

        public CardItemsLayoutContent GetCardItemsLayoutContent()
        {
            return new CardItemsLayoutContent { LayoutDic = _layouter.GetLayoutDictionary() };
        }

        public void SetCardItemsLayoutContent(CardItemsLayoutContent content)
        {
            _layouter.SetLayoutDictionary(content?.LayoutDic);
        }

        public void Close()
        {
            _isClosed = true;
            _rootScrollViewer.SizeChanged -= RootScrollViewerSizeChanged;
            _rootGrid.LayoutUpdated -= RootGridLayoutUpdated;
        }

        /// <summary>
        /// In debug builds, writes the size of a long text box to the log whenever it changes.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugSetting(TextBox textBox)
        {
            textBox.SizeChanged += (_, e) => Log.WriteLine($"long text {textBox.Name}: {e.NewSize}");
        }

        //----- layout

        private Size GetRootSize()
        {
            var width = _rootScrollViewer.ViewportWidth > 0 ? _rootScrollViewer.ViewportWidth : _rootScrollViewer.ActualWidth;
            var height = _rootScrollViewer.ViewportHeight > 0 ? _rootScrollViewer.ViewportHeight : _rootScrollViewer.ActualHeight;
            return new Size(width, height);
        }

        private void RootScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_isClosed)
                return;

            if (!_pendingRootSize.IsEmpty)
            {
                var pending = _pendingRootSize;
                _pendingRootSize = Size.Empty;
                ResizeWindowForRoot(pending);
            }

            if (_resizeGuardCount > 0)
                return;

            // The window itself was resized when its width differs from the last one seen.
            var windowWidth = _window.ActualWidth;
            var windowWidthChanged = !double.IsNaN(_lastWindowWidth) && Math.Abs(windowWidth - _lastWindowWidth) >= 0.5;
            _lastWindowWidth = windowWidth;

            // Until the first layout is done the items are laid out from scratch: Resize would
            // skip a size equal to the one already handed over by SetRootScrollViewerSize.
            _isSizeKnown = true;
            if (!_layouter.IsInitialized)
            {
                _layouter.Rearrange(GetRootSize(), _zoomHelper);
                return;
            }
            _layouter.Resize(GetRootSize(), _zoomHelper, windowWidthChanged);
        }

        private void RootGridLayoutUpdated(object sender, EventArgs e)
        {
            // Before the record area has a size the layouter has nothing to finish.
            if (_isClosed || !_isSizeKnown || !_layouter.IsLayouting)
                return;

            var result = _layouter.LayoutUpdated();
            // Null: WPF has to measure and arrange once more before the layout is done.
            if (result == null)
                return;

            _layouter.IsInitialized = true;
            _lastWindowWidth = _window.ActualWidth;

            var adjustResult = new SizeAdjustResult();
            using (ResizeGuard())
            {
                if (result.ShouldAdjustWindowWidth)
                {
                    AdjustWindowWidth(adjustResult);
                }
                if (result.ShouldAdjustWindowHeight)
                {
                    AdjustWindowHeight(adjustResult);
                }
            }

            _layouter.ReLayouting(adjustResult, _window.WindowState == WindowState.Maximized);
        }

        /// <summary>
        /// Widens or narrows the window to the laid-out items, within the work area; what does not
        /// fit is reported as incomplete.
        /// </summary>
        private void AdjustWindowWidth(SizeAdjustResult adjustResult)
        {
            var needed = CardItemLayouter.GetGridActualSize(_rootGrid, _rootScrollViewer).Width;
            var lack = needed - GetRootSize().Width;
            if (!AllowWindowWidthAutoAdjust() || _window.WindowState != WindowState.Normal)
            {
                adjustResult.WidthIncomplete = lack > 0.5;
                return;
            }

            var maxWidth = SystemParameters.WorkArea.Width;
            var width = Math.Min(_window.ActualWidth + lack, maxWidth);
            adjustResult.WidthIncomplete = _window.ActualWidth + lack > maxWidth + 0.5;
            if (Math.Abs(width - _window.ActualWidth) >= 0.5)
            {
                _window.Width = width;
                // The card changed the width itself, so the next size change is no user resize.
                _lastWindowWidth = width;
            }
        }

        private void AdjustWindowHeight(SizeAdjustResult adjustResult)
        {
            var needed = CardItemLayouter.GetGridActualSize(_rootGrid, _rootScrollViewer).Height;
            var lack = needed - GetRootSize().Height;
            if (!AllowWindowHeightAutoAdjust() || _window.WindowState != WindowState.Normal)
            {
                adjustResult.HeightIncomplete = lack > 0.5;
                return;
            }

            var maxHeight = SystemParameters.WorkArea.Height;
            var height = Math.Min(_window.ActualHeight + lack, maxHeight);
            adjustResult.HeightIncomplete = _window.ActualHeight + lack > maxHeight + 0.5;
            if (Math.Abs(height - _window.ActualHeight) >= 0.5)
            {
                _window.Height = height;
            }
        }

        private void ResizeWindowForRoot(Size size)
        {
            if (_window.WindowState != WindowState.Normal)
                return;

            using (ResizeGuard())
            {
                _window.Width = _window.ActualWidth + size.Width - _rootScrollViewer.ActualWidth;
                _window.Height = _window.ActualHeight + size.Height - _rootScrollViewer.ActualHeight;
            }
        }
    }
}
