/*
 * Shows a popup of buttons and other elements beside a target element, with an optional arrow on
 * its left or right edge, and hides it with a fade-out. Open attaches the popup to a target and
 * places it, and Close starts the fade-out or, when forced, hides it at once. The popup's own
 * IsOpen and the _isOpen flag are kept apart because the popup stays shown while it fades after
 * being logically closed. Moving the mouse into the popup calls Open(null) to reopen it on the
 * last target. Leaving it calls Close, unless a menu button's context menu holds capture, in which
 * case the close waits until capture is lost. A content size change recomputes the offsets.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Infragistics.Windows.Ribbon;
using UiSupporting.UiUtilities;

namespace UiSupporting.UserControls
{
    /// <summary>
    /// HoverPopup.xaml の相互作用ロジック
    /// </summary>
    public partial class HoverPopup
    {

        private readonly Popup _popup;
        /// <summary>
        /// Fade-out taken from the popup's resources; Close begins it and Open stops it, but only
        /// after it has been begun once.
        /// </summary>
        private readonly Storyboard _fadeoutStoryboard;
        /// <summary>
        /// Optional hook that runs after the default offsets are set; it gets the popup and its
        /// target so the caller can adjust the placement further.
        /// </summary>
        private readonly Action<Popup, UIElement> _adjustPopupLocationAction;

        /// <summary>
        /// True while a menu button's context menu holds mouse capture, so MouseLeave does not
        /// close the popup as the mouse moves into the menu.
        /// </summary>
        private bool _isMenuCaptured;
        /// <summary>
        /// Set by the first non-forced Close; Open calls Stop only once this is true.
        /// </summary>
        private bool _hasUsedStoryboard;
        private PopupArrow _arrow;

        /// <summary>
        /// True by default from the constructor; while true, Open refuses unless the target's
        /// window is active.
        /// </summary>
        public bool OpenOnlyInActive { get; set; }
        /// <summary>
        /// For Left and Right arrows, shifts the popup by its width plus 3 so it lies over the
        /// target instead of beside it.
        /// </summary>
        public bool IsOverlayPosition { get; set; }

        /// <summary>
        /// Last target given to Open, reused by Open(null) and by UpdatePopupLocation.
        /// </summary>
        private UIElement _target;
        private bool _isOpen;
        /// <summary>
        /// ポップアップ表示中か(マウスが外れてフェードアウトが始まったら false になる)
        /// </summary>
        public bool IsOpen => _isOpen;

        /// <summary>
        /// Zoom percentage; GetOffsetPoint divides the popup's size by _zoom / 100 and leaves the
        /// target's size as it is.
        /// </summary>
        private int _zoom = 100;

        public HoverPopup(PopupArrow arrow = PopupArrow.None, Action<Popup, UIElement> adjustPopupLocationAction = null)
        {
            InitializeComponent();

            OpenOnlyInActive = true;

            _popup = MainPopup;
            _fadeoutStoryboard = (Storyboard)MainPopup.Resources["StoryboardFadeOut"];
            _adjustPopupLocationAction = adjustPopupLocationAction;

            SetArrow(arrow);

            _popup.MouseEnter += (a, b) => Open(null);
            _popup.MouseLeave += (a, b) =>
                                 {
                                     if (_isMenuCaptured)
                                     {
                                         return;
                                     }

                                     Close();
                                 };

            // Left and Right offsets depend on OuterBorder's size, so they must be recomputed
            // whenever the content resizes.
            PopupGrid.SizeChanged += (a, b) => UpdatePopupLocation();

        }

        /// <summary>
        /// None uses PlacementMode.Top with a full border and zero offsets, Left and Right use
        /// Relative placement with offsets from GetOffsetPoint and drop the border on the arrow
        /// side, and any other value throws.
        /// </summary>
        public void SetArrow(PopupArrow arrow)
        {

            _arrow = arrow;

            switch (arrow)
            {

                case PopupArrow.None:
                    _popup.Placement = PlacementMode.Top;
                    OuterBorder.Padding = new Thickness(1.0);
                    CenterBorder.BorderThickness = new Thickness(1.0);
                    LeftArrow.Visibility = Visibility.Collapsed;
                    RightArrow.Visibility = Visibility.Collapsed;
                    break;

                case PopupArrow.Left:
                    _popup.Placement = PlacementMode.Relative;
                    OuterBorder.Padding = new Thickness(0.0);
                    CenterBorder.BorderThickness = new Thickness(0.0, 1.0, 1.0, 1.0);
                    LeftArrow.Visibility = Visibility.Visible;
                    RightArrow.Visibility = Visibility.Collapsed;
                    break;

                case PopupArrow.Right:
                    _popup.Placement = PlacementMode.Relative;
                    OuterBorder.Padding = new Thickness(0.0);
                    CenterBorder.BorderThickness = new Thickness(1.0, 1.0, 0.0, 1.0);
                    LeftArrow.Visibility = Visibility.Collapsed;
                    RightArrow.Visibility = Visibility.Visible;
                    break;

                default:
                    throw new ArgumentOutOfRangeException("arrow");

            }

        }

        /// <summary>
        /// Creates a ribbon ButtonTool, gives it the icon style, attaches the click handler when
        /// there is one, and appends it to BodyPanel.
        /// </summary>
        public ButtonTool AddButtonTool(Style iconStyle, RoutedEventHandler handler, string tip = null)
        {

            var control = new ButtonTool {ToolTip = tip};

            UiSupporting.Behaviors.ContentBehavior.SetIconStyle(control, iconStyle);

            if (handler != null)
            {
                control.Click += handler;
            }

            AddElement(control);

            return control;

        }

        public Button AddButton(object content, RoutedEventHandler handler, string tip = null)
        {

            var control = new Button { Content = content, ToolTip = tip };

            if (handler != null)
            {
                control.Click += handler;
            }

            AddElement(control);

            return control;

        }

        /// <summary>
        /// Hooks the menu's capture events so the popup stays open while the menu is shown and
        /// closes once the menu lets go.
        /// </summary>
        public MenuButton AddMenuButton(Action<ContextMenu> action, string tip = null)
        {

            var control = new MenuButton { ToolTip = tip };

            control.SetMenuCreator(action);
            control.MenuGotCapture += MenuGotCapture;
            control.MenuLostCapture += MenuLostCapture;

            AddElement(control);

            return control;

        }

        private void MenuGotCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _isMenuCaptured = true;
        }

        private void MenuLostCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _isMenuCaptured = false;
            // MouseLeave was skipped while the menu held capture, so the popup closes here
            // instead.
            Close();
        }

        public void AddElement(UIElement element)
        {
            BodyPanel.Children.Add(element);
        }

        /// <summary>
        /// Only stores the value; it takes effect at the next UpdatePopupLocation.
        /// </summary>
        public void SetZoom(int zoom)
        {
            _zoom = zoom;
        }

        private void UpdatePopupLocation()
        {

            if (_target is null)
            {
                return;
            }

            var offset = GetOffsetPoint(_arrow, _target);
            _popup.HorizontalOffset = offset.X;
            _popup.VerticalOffset = offset.Y;

            _adjustPopupLocationAction?.Invoke(_popup, _target);

        }

        /// <summary>
        /// With a 200x40 target, a 120x60 OuterBorder and zoom 100, Left gives (200, -10), so the
        /// popup starts at the target's right edge centred vertically, or (77, -10) with
        /// IsOverlayPosition; Right gives X = -120, or 3 with overlay. At zoom 200 the Left Y is
        /// (40 - 30) / 2 = 5.
        /// </summary>
        private System.Windows.Point GetOffsetPoint(PopupArrow arrow, UIElement target)
        {

            var zoom = _zoom / 100.0;

            switch (arrow)
            {
                case PopupArrow.None:
                    return new System.Windows.Point(0.0, 0.0);
                case PopupArrow.Left:
                    return new System.Windows.Point(target.RenderSize.Width - ((IsOverlayPosition ? OuterBorder.ActualWidth + 3.0 : 0.0) / zoom), (target.RenderSize.Height - (OuterBorder.ActualHeight / zoom)) / 2.0);
                case PopupArrow.Right:
                    return new System.Windows.Point(-OuterBorder.ActualWidth / zoom + ((IsOverlayPosition ? OuterBorder.ActualWidth + 3.0 : 0.0) / zoom), (target.RenderSize.Height - (OuterBorder.ActualHeight / zoom)) / 2.0);
            }

            throw new ArgumentOutOfRangeException();

        }

        /// <summary>
        /// Returns false when no target was ever given or the window is inactive, and true
        /// otherwise, even if the popup was already open.
        /// </summary>
        public bool Open(UIElement target)
        {

            if (target is null && _target is null)
            {
                return false;
            }

            // アクティブなウィンドウのみポップアップを表示する
            if (OpenOnlyInActive)
            {
                var win = ControlUtility.FindWindow(target ?? _target);
                if (win is null || !win.IsActive)
                {
                    return false;
                }
            }

            // 未表示ではなくターゲットに変更があったら一度表示を消す
            if (IsTargetChanged(target))
            {
                _isOpen = false;
            }

            if (!_isOpen)
            {

                // Cancels a fade-out still running from an earlier Close.
                if (_hasUsedStoryboard)
                {
                    _fadeoutStoryboard.Stop();
                }

                if (target != null)
                {
                    // The popup is switched off before its target and offsets change so that
                    // setting IsOpen again places it anew.
                    _popup.IsOpen = false;
                    _target = target;
                    _popup.PlacementTarget = target;
                    UpdatePopupLocation();
                }

                _popup.IsOpen = true;
                _isOpen = true;

            }

            return true;

        }

        /// <summary>
        /// A null target keeps the current one; otherwise a different element, or the same element
        /// whose computed offset no longer matches, after a zoom or size change for example, counts
        /// as a change.
        /// </summary>
        private bool IsTargetChanged(UIElement target)
        {
            if (target is null)
            {
                return false;
            }
            if (!Equals(target, _target))
            {
                return true;
            }
            var offset = GetOffsetPoint(_arrow, target);
            return _popup.HorizontalOffset != offset.X ||
                   _popup.VerticalOffset != offset.Y;
        }

        /// <summary>
        /// A normal close starts the fade-out and leaves the Popup shown until it ends; a forced
        /// close hides it at once with no fade, even when it is already logically closed and still
        /// fading.
        /// </summary>
        public void Close(bool forced = false)
        {

            // forced は IsOpen = false だと一度マウスを離すまで再度開けないのでそれの対策になる
            if (forced)
            {
                _popup.IsOpen = false;
            }

            if (!_isOpen)
            {
                return;
            }

            if (!forced)
            {
                _fadeoutStoryboard.Begin();
                _hasUsedStoryboard = true;
            }

            _isOpen = false;

        }

    }

}
