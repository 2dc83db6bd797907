/*
 * A guide window owned by a parent window. It sizes its MainBorder to frame a target element and
 * places itself so that border is centred over the target, with the text shown on one side. The
 * target comes from a function that is called on every access, so the guide follows a target that
 * may be recreated. The parent's LocationChanged and LayoutUpdated events both rerun positioning;
 * these subscriptions are removed on Closed. A left click anywhere on the guide closes it.
 */
#nullable enable
using System;
using System.Linq;
using System.Windows;
using UiSupporting.UiUtilities;

namespace Main.Parts.Navigation
{
    /// <summary>
    /// NavigationWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class NavigationWindow
    {
        private readonly Window _parentWindow;
        /// <summary>
        /// Called on every read of TargetElement, each time the position is updated.
        /// </summary>
        private readonly Func<FrameworkElement?> _getTargetElementFunc;

        private FrameworkElement? TargetElement => _getTargetElementFunc.Invoke();

        /// <summary>
        /// Wraps a fixed element in a closure, so both constructors share one positioning path.
        /// </summary>
        public NavigationWindow(Window parentWindow, FrameworkElement targetElement, string text, bool isReversePosition = false)
            : this(parentWindow, () => targetElement, text, isReversePosition)
        {
        }

        public NavigationWindow(Window parentWindow, Func<FrameworkElement?> getTargetElementFunc, string text, bool isReversePosition = false)
        {
            InitializeComponent();

            _parentWindow = parentWindow;
            _getTargetElementFunc = getTargetElementFunc;

            Owner = parentWindow;

            // Only one of the two text panels stays visible: reversed places the text on the left,
            // otherwise on the right.
            if (isReversePosition)
            {
                LeftTextBlock.Text = text;
                RightTextPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                RightTextBlock.Text = text;
                LeftTextPanel.Visibility = Visibility.Collapsed;
            }

            // The size is fixed once here from the target's current RenderSize. The target must be
            // non-null at construction, or the ! dereference in SetSize throws.
            SetSize();

            UpdatePosition();

            this.MouseLeftButtonDown += (_, _) => this.Close();

            parentWindow.LocationChanged += ParentWindowUpdated;
            parentWindow.LayoutUpdated += ParentWindowUpdated;
            Closed += (_, _) =>
            {
                parentWindow.LocationChanged -= ParentWindowUpdated;
                parentWindow.LayoutUpdated -= ParentWindowUpdated;
            };
        }

        /// <summary>
        /// ターゲットの要素に合わせてサイズを変更する
        /// </summary>
        private void SetSize()
        {
            var targetSize = TargetElement!.RenderSize;
            // The widest border side, doubled, is added to each dimension. A thickness of
            // (2,4,2,4) with a 100x30 target gives a 108x38 border.
            var shakePixel = GetMaxThickness(MainBorder.BorderThickness) * 2;
            MainBorder.Width = targetSize.Width + shakePixel;
            MainBorder.Height = targetSize.Height + shakePixel;
        }

        /// <summary>
        /// Thickness の成分のうち最も大きい値を取得する
        /// </summary>
        private static double GetMaxThickness(Thickness thickness)
        {
            return new[] { thickness.Left, thickness.Top, thickness.Right, thickness.Bottom }.Max();
        }

        /// <summary>
        /// 親ウインドウのサイズや座標が変更された際にガイドの位置を再計算する。
        /// </summary>
        private void ParentWindowUpdated(object sender, EventArgs e)
        {
            UpdatePosition();
        }

        /// <summary>
        /// 現在のターゲットの状況に合わせてウインドウの位置を更新する。
        /// </summary>
        private void UpdatePosition()
        {
            var targetElement = TargetElement;
            // A vanished or hidden target closes the guide, once it is shown, instead of leaving it
            // pointing at empty space.
            if (targetElement == null || !targetElement.IsVisible)
            {
                // During the constructor IsLoaded is false, so a missing target only skips
                // positioning there instead of closing a window that has not been shown.
                if (IsLoaded)
                {
                    Close();
                }
                return;
            }

            var mainBorderOffsetPoint = MainBorder.TranslatePoint(new Point(), this);
            var targetOffsetPoint = targetElement.TranslatePoint(new Point(), _parentWindow);

            var factor = _parentWindow.GetVisualFactor();
            var ownerPointSource = _parentWindow.PointToScreen(new Point());
            // The parent's screen origin is scaled by the factor from GetVisualFactor before the
            // element offsets are added to it.
            var ownerPoint = new Point(ownerPointSource.X * factor.X, ownerPointSource.Y * factor.Y);

            // Subtracting the border's offset inside this window lines up the border, not the
            // window edge. Subtracting half the size difference centres it: a 108-wide border over
            // a 100-wide target starts 4 units left of the target.
            Left = ownerPoint.X + targetOffsetPoint.X - mainBorderOffsetPoint.X - (MainBorder.ActualWidth - targetElement.ActualWidth) / 2.0;
            Top = ownerPoint.Y + targetOffsetPoint.Y - mainBorderOffsetPoint.Y - (MainBorder.ActualHeight - targetElement.ActualHeight) / 2.0;
        }
    }
}
