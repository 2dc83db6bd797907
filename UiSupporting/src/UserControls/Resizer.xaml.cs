/*
 * Provides a drag handle that changes the Width of a target element. The handle takes the target's
 * height and is shifted left by its right margin. It is drawn at its XAML opacity while the mouse
 * is over it and is fully transparent otherwise. Pressing the left button records the start point
 * and width and captures the mouse, and each move then sets the width from the horizontal distance
 * dragged. Gaining and losing capture run BeginAction and EndAction and hook Escape on the window
 * so it can restore the start width.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using UiSupporting.UiUtilities;

namespace UiSupporting.UserControls
{
    /// <summary>
    /// Resizer.xaml の相互作用ロジック
    /// </summary>
    public partial class Resizer
    {
        public static readonly DependencyProperty TargetProperty =
            DependencyProperty.Register("Target", typeof(FrameworkElement), typeof(Resizer), new PropertyMetadata(null, OnTargetChanged));

        private const bool ShowResizerOnMouseEnter = true;

        private const bool LimitMax = false;

        private const int MinSize = 10;

        public Action BeginAction { get; set; }

        public Action EndAction { get; set; }

        public FrameworkElement Target
        {
            get { return (FrameworkElement)GetValue(TargetProperty); }
            set { SetValue(TargetProperty, value); }
        }

        public Resizer()
        {
            InitializeComponent();

            // The XAML opacity is kept so ShowResizer can restore it after hiding the handle with
            // opacity 0, which still leaves the handle hit-testable for MouseEnter.
            _opacity = MainRectangle.Opacity;
            // The construction-time transform is the base that UpdateTarget combines with the
            // margin shift, so repeated updates do not stack shifts.
            _baseTransform = MainRectangle.RenderTransform;

            Loaded += ResizerLoaded;
            MainRectangle.MouseEnter += (a, b) => ShowResizer(ShowResizerOnMouseEnter);
            MainRectangle.MouseLeave += (a, b) => ShowResizer(false);
            MainRectangle.MouseLeftButtonDown += RectangleMouseLeftButtonDown;
            MainRectangle.MouseLeftButtonUp += RectangleMouseLeftButtonUp;
            MainRectangle.MouseMove += RectangleMouseMove;
            MainRectangle.GotMouseCapture += RectangleGotMouseCapture;
            MainRectangle.LostMouseCapture += RectangleLostMouseCapture;
        }

        private void ResizerLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= ResizerLoaded;
            // Applied again on load because ActualHeight is 0 before layout, so a Target set
            // earlier would give a zero-height handle.
            UpdateTarget(Target);
        }

        private static void OnTargetChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var x = sender as Resizer;
            if (x == null)
            {
                return;
            }

            x.UpdateTarget(e.NewValue as FrameworkElement);
        }

        private void UpdateTarget(FrameworkElement target)
        {
            _target = target;
            if (_target != null)
            {
                ShowResizer(false);

                // The height is copied once here and does not follow later changes to the target's
                // size.
                MainRectangle.Height = _target.ActualHeight;

                // adjust resize rectangle according to _target.Margin.Right
                var right = _target.Margin.Right;
                // Shifts the handle left by the right margin so it sits on the target's visible
                // edge; the transform the handle had at construction is kept and combined with the shift.
                if (right > 0)
                {
                    var translation = new TranslateTransform(-right, 0);
                    if (_baseTransform == null)
                    {
                        MainRectangle.RenderTransform = translation;
                    }
                    else
                    {
                        var m = _baseTransform.Value;
                        // The base transform is applied first and the shift after it; for example,
                        // a right margin of 5 gives TranslateTransform(-5, 0) appended to the
                        // base.
                        MainRectangle.RenderTransform = new MatrixTransform(m * translation.Value);
                    }
                }
            }
        }

        private void ShowResizer(bool show)
        {
            MainRectangle.Opacity = show ? _opacity : 0;
        }

        private void TargetGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ShowResizer(true);
        }

        private void TargetLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ShowResizer(false);
        }

        private void RectangleMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_target == null) return;
            // Positions are measured relative to the target, the same frame that
            // RectangleMouseMove uses.
            _startPoint = Mouse.GetPosition(_target);
            _startWidth = _target.ActualWidth;

            // Reset to no upper limit on each press, so only MinSize clamps the width.
            _maxWidth = double.MaxValue;

            MainRectangle.CaptureMouse();
        }

        private void RectangleMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            MainRectangle.ReleaseMouseCapture();
        }

        private void RectangleMouseMove(object sender, MouseEventArgs e)
        {
            if (!MainRectangle.IsMouseCaptured)
            {
                return;
            }

            var point = e.GetPosition(_target);
            // Example: with a start width of 200 and the press at X 200, moving to X 150 gives a
            // width of 150. Moving to X -300 gives -300, which is raised to MinSize 10.
            var width = _startWidth + (point.X - _startPoint.X);
            if (width < MinSize)
            {
                width = MinSize;
            }
            else if (width > _maxWidth)
            {
                width = _maxWidth;
            }

            _target.Width = width;
        }

        private void RectangleGotMouseCapture(object sender, MouseEventArgs e)
        {
            _window = ControlUtility.FindWindow(this);
            if (_window != null)
            {
                // PreviewKeyDown on the window catches Escape during the drag wherever keyboard
                // focus is.
                _window.PreviewKeyDown += WindowKeyDown;
            }

            BeginAction?.Invoke();
        }

        private void RectangleLostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_window != null)
            {
                _window.PreviewKeyDown -= WindowKeyDown;
            }

            // Capture loss covers button release, Escape and capture taken by another element, so
            // EndAction runs in each of these cases.
            _window = null;
            EndAction?.Invoke();
        }

        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // ESCで戻す
                MainRectangle.ReleaseMouseCapture();
                // Ends the drag and puts back the width recorded when the button was pressed.
                if (_target != null)
                {
                    _target.Width = _startWidth;
                }
            }
        }

        private readonly double _opacity;

        private readonly Transform _baseTransform;

        private Window _window;

        // drag target
        private FrameworkElement _target;

        private Point _startPoint;
        private double _startWidth;

        private double _maxWidth;
    }
}
