/*
 * Keeps a popup open beside a target element. Show sets the target and places the popup at the
 * target's right edge, centred vertically, and Hide closes it. The owning window is looked up from
 * the target once the target is visible, and its activation, move and layout events re-run
 * UpdateVisible. UpdateVisible opens the popup only while that window is active, the target is
 * visible and DataGridUtility.IsCellRightEdgeShown passes. Unloading the base control detaches
 * those handlers and closes the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Infragistics.Windows;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;

namespace UiSupporting.UserControls
{
    public class PopupHelper
    {
        public PopupHelper(UserControl baseControl, Popup mainPopup)
        {
            _mainPopup = mainPopup;
            // Relative placement measures HorizontalOffset and VerticalOffset from the target's
            // top-left corner, which GetOffsetPoint relies on.
            _mainPopup.Placement = PlacementMode.Relative;
            baseControl.Loaded += PopupLoaded;
            baseControl.Unloaded += PopupUnloaded;
        }

        /// <summary>
        /// Zoom is a percentage; GetOffsetPoint divides the popup height by zoom / 100.
        /// </summary>
        public void SetZoom(int zoom)
        {
            _zoom = zoom;
        }

        public bool IsOpen()
        {
            return _mainPopup.IsOpen;
        }

        public void Show(UIElement uiElement)
        {
            _mainPopup.PlacementTarget = uiElement;
            _targetElement = uiElement;
            UpdateVisible();
        }

        public void Hide()
        {
            // Clearing the target makes later window events close the popup instead of reopening
            // it.
            _mainPopup.IsOpen = false;
            _targetElement = null;
            _mainPopup.PlacementTarget = null;
        }

        private void PopupLoaded(object sender, RoutedEventArgs e)
        {
            UpdateVisible();
        }

        private void PopupUnloaded(object sender, RoutedEventArgs e)
        {
            SetupWindow(false);
        }

        private void SetupWindow(bool init)
        {
            if (_window == null)
            {
                return;
            }

            if (init)
            {
                _window.Activated += Updated;
                _window.Deactivated += Updated;
                _window.LocationChanged += Updated;
                _window.LayoutUpdated += Updated;
            }
            else
            {
                _window.Activated -= Updated;
                _window.Deactivated -= Updated;
                _window.LocationChanged -= Updated;
                _window.LayoutUpdated -= Updated;
                // Cleared so that the next UpdateVisible after a reload looks the window up again
                // and reattaches the handlers.
                _window = null;
                _mainPopup.IsOpen = false;
            }
        }

        private void UpdateWindow()
        {
            // The window is looked up only once. Callers have already checked that _targetElement
            // is not null.
            if (_window != null || !_targetElement.IsVisible)
            {
                return;
            }

            _window = ControlUtility.FindWindow(_targetElement);
            if (_window != null)
            {
                SetupWindow(true);
            }
        }

        private void Updated(object sender, EventArgs e)
        {
            UpdateVisible();
        }

        private void UpdateVisible()
        {
            if (_targetElement != null)
            {
                UpdateWindow();
                if (_window != null && _window.IsActive && _targetElement.IsVisible && DataGridUtility.IsCellRightEdgeShown(_targetElement))
                {
                    var newPoint = GetOffsetPoint(_targetElement);
                    var newTargetPoint = _targetElement.PointToScreen(newPoint);
                    // LayoutUpdated fires often, so the popup is reopened only when the target's
                    // screen position changed or the popup was closed.
                    if (_targetPoint == newTargetPoint && _mainPopup.IsOpen)
                    {
                        return;
                    }

                    _targetPoint = newTargetPoint;
                    // The popup is closed before the offsets change and then reopened, so it takes
                    // its new position.
                    _mainPopup.IsOpen = false;
                    _mainPopup.HorizontalOffset = newPoint.X;
                    _mainPopup.VerticalOffset = newPoint.Y;
                    _mainPopup.IsOpen = true;
                    return;
                }
            }

            // Reached when there is no target or any condition above fails.
            _mainPopup.IsOpen = false;
        }

        private static bool IsParent(UIElement element, HitTestResult ret)
        {
            if (ret == null)
            {
                return false;
            }

            DependencyObject d;
            for (d = ret.VisualHit; d != null; d = Utilities.GetParent(d))
            {
                if (element == d)
                {
                    break;
                }
            }

            return d != null;
        }

        private Point GetOffsetPoint(UIElement targetElement)
        {
            var popupElement = _mainPopup.Child;

            var scale = _zoom / 100.0;
            var offsetX = targetElement.RenderSize.Width;
            // Centres the popup against the target, with the popup height scaled back by the zoom.
            // For example, zoom 100 with a target 40 high and a popup 20 high gives (40 - 20) / 2
            // = 10; zoom 150 with a popup 45 high gives (40 - 30) / 2 = 5.
            var offsetY = (targetElement.RenderSize.Height - (popupElement.RenderSize.Height) / scale) / 2;

            return new Point(offsetX, offsetY);
        }

        private readonly Popup _mainPopup;

        private UIElement _targetElement;

        private Point _targetPoint;

        private Window _window;

        private int _zoom = 100;
    }
}
