/*
 * Shows a small popup with open and close buttons over an EdgeExpander, which show or collapse
 * that expander's target. ShowPopup picks which button appears, positions the popup and opens it.
 * Opening starts a loop that repositions the popup every 100 ms while _useParentMouseEvent stays
 * true. Window mouse events also close the popup when the cursor is outside it. Entering the grid
 * or calling HidePopup clears the flag, which stops both the loop and the window checks.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UiSupporting.UiUtilities;

namespace UiSupporting.Expander
{
    public partial class EdgeExpanderPopup
    {
        private readonly EdgeExpander _edgeExpander;
        /// <summary>
        /// True from the moment the popup opens until the cursor enters the grid or the popup
        /// hides.
        /// </summary>
        private bool _useParentMouseEvent;

        public Orientation Orientation { get { return _edgeExpander.Orientation; } }

        public EdgeExpanderPopup(EdgeExpander edgeExpander)
        {
            InitializeComponent();

            _edgeExpander = edgeExpander;

            MainPopup.PlacementTarget = edgeExpander;

            //Handling OpenButton and CloseButton click
            OpenButton.Click += (a, b) => SetTargetVisibility(Visibility.Visible);
            CloseButton.Click += (a, b) => SetTargetVisibility(Visibility.Collapsed);

            //Handing Mouse Event
            var window = edgeExpander.FindWindow();
            // Hooked on the whole window so the popup can close when the cursor moves away before
            // it has ever entered the popup.
            window.MouseMove += GridMouseEvent;
            window.MouseLeave += GridMouseEvent;

            MainGrid.SizeChanged += (a, b) => UpdatePopupLocation();

            // Once the cursor is inside, the grid's own MouseLeave handles closing, so the window
            // checks and the reposition loop stop.
            MainGrid.MouseEnter += (a, b) => _useParentMouseEvent = false;
            MainGrid.MouseLeave += (a, b) => HidePopup();

            MainPopup.Opened += MainPopupOpened;

            edgeExpander.SizeChanged += (a, b) => UpdateSize();
            edgeExpander.IsVisibleChanged += EdgeExpanderIsVisibleChanged;

            UpdateSize();
        }

        private void UpdateSize()
        {
            // Only the size along the expander's edge follows the expander; the other dimension is
            // left to the content.
            if (Orientation == Orientation.Horizontal)
                MainGrid.Width = _edgeExpander.ActualWidth;
            else
                MainGrid.Height = _edgeExpander.ActualHeight;
        }

        private void GridMouseEvent(object sender, MouseEventArgs e)
        {
            if (!_useParentMouseEvent)
                return;

            //Check for closing popup when user is moving mouse away from popup
            var x = MainPopup.HorizontalOffset;
            var y = MainPopup.VerticalOffset;
            var p = MainGrid.GetMouseCursorPosition();
            // For example, with offsets (100,50) and a 200 by 30 grid, a point at (150,60) keeps
            // the popup open, while (150,80) closes it because the bottom bound is exclusive.
            if (p.X >= x && p.X < x + MainGrid.ActualWidth && p.Y >= y && p.Y < y + MainGrid.ActualHeight)
                return;

            HidePopup();
        }

        private async void MainPopupOpened(object sender, EventArgs e)
        {
            _useParentMouseEvent = true;
            while (_useParentMouseEvent)
            {
                await Task.Delay(100);

                // The flag is checked again after the delay because it may have been cleared while
                // waiting.
                if (!_useParentMouseEvent)
                    return;

                UpdatePopupLocation();
            }
        }

        private void SetTargetVisibility(Visibility visibility)
        {
            var target = _edgeExpander.Target;
            if (target != null)
                target.Visibility = visibility;

            // Clicking either button also closes the popup.
            HidePopup();
        }

        public void ShowPopup()
        {
            var target = _edgeExpander.Target;
            if (target != null)
            {
                // The target is compared with this control's own Visibility; when they match, only
                // Close is offered. Hidden keeps the button's layout space.
                if (target.Visibility == Visibility)
                {
                    OpenButton.Visibility = Visibility.Hidden;
                    CloseButton.Visibility = Visibility.Visible;
                }
                else
                {
                    OpenButton.Visibility = Visibility.Visible;
                    CloseButton.Visibility = Visibility.Hidden;
                }
            }

            UpdatePopupLocation();
            MainPopup.IsOpen = true;
        }

        private void HidePopup()
        {
            _useParentMouseEvent = false;
            MainPopup.IsOpen = false;
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void EdgeExpanderIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!_edgeExpander.IsVisible)
                HidePopup();
        }

        private void UpdatePopupLocation()
        {
            // Positioning needs the expander on screen; when it is not visible, the last offsets
            // stay.
            if (!_edgeExpander.IsVisible)
                return;

            //Set location of this popup
            var visualFactor = _edgeExpander.GetVisualFactor(false);
            var h1 = _edgeExpander.PointToScreen(new Point(0, 0));
            // The screen point is scaled per axis by the factor from GetVisualFactor(false).
            var h2 = new Point(h1.X * visualFactor.X, h1.Y * visualFactor.Y);

            var h = _edgeExpander.Orientation == Orientation.Horizontal;
            // Horizontal expanders align the popup's left edge and center it vertically; for
            // example, expander height 40 and grid height 30 give y = h2.Y + 5.
            var x = h2.X + (h ? 0 : (_edgeExpander.ActualWidth - MainGrid.ActualWidth) / 2);
            var y = h2.Y + (h ? (_edgeExpander.ActualHeight - MainGrid.ActualHeight) / 2 : 0);

            MainPopup.HorizontalOffset = x;
            MainPopup.VerticalOffset = y;
        }

        public void SetButtonName(string openButtonName, string closeButtonName)
        {
            // A null name leaves the existing tooltip unchanged.
            if (openButtonName != null)
                OpenButton.ToolTip = openButtonName;

            if (closeButtonName != null)
                CloseButton.ToolTip = closeButtonName;
        }
    }
}
