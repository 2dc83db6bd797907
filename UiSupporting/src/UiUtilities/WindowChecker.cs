/*
 * Checks whether a window rectangle lies on a screen by moving a hidden, transparent helper window
 * to it and asking Windows Forms which screen it overlaps. The helper is shown once in the
 * constructor and hidden again whenever it becomes visible. It refuses to close until Dispose
 * removes that handler and closes it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace UiSupporting.UiUtilities {
    public class WindowChecker : IDisposable {
        Window _measuringWindow;

        public WindowChecker() {
            _measuringWindow = new Window {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowActivated = false,
                ShowInTaskbar = false,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
            };
            _measuringWindow.Closing += CancelClosing;
            _measuringWindow.IsVisibleChanged += (sender, args) => {
                // Hiding after Show keeps the window connected to a presentation source, which
                // PointToScreen needs, without leaving it visible.
                if (true.Equals(args.NewValue)) {
                    _measuringWindow.Visibility = Visibility.Hidden;
                }
            };
            _measuringWindow.Show();
        }

        static void CancelClosing(object sender, CancelEventArgs e) {
            e.Cancel = true;
        }

        public bool IsInScreen(Window window) {
            return IsInScreen(window.Left, window.Top, window.Width, window.Height);
        }

        public bool IsInScreen(double left, double top, double width, double height) {
            // A NaN position falls back to 0 and a NaN size to 100, so a window that was never
            // placed still gives a rectangle.
            _measuringWindow.Left = double.IsNaN(left) ? 0.0 : left;
            _measuringWindow.Top = double.IsNaN(top) ? 0.0 : top;
            _measuringWindow.Width = double.IsNaN(width) ? 100.0 : width;
            _measuringWindow.Height = double.IsNaN(height) ? 100.0 : height;

            return IsInScreenInternal(_measuringWindow);
        }

        static bool IsInScreenInternal(Window window) {
            // Inset 20 units from each edge, so a thin strip of overlap is not enough. For
            // example, a 100-wide window is tested from 20 to 80.
            var windowPoint = window.PointToScreen(new Point(20, 20));
            var windowPoint2 = window.PointToScreen(new Point(window.Width - 20, window.Height - 20));

            int x = (int)windowPoint.X;
            int y = (int)windowPoint.Y;
            int width = Math.Max((int)(windowPoint2.X - windowPoint.X), 1);
            int height = Math.Max((int)(windowPoint2.Y - windowPoint.Y), 1);

            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(x, y, width, height);

            // FromRectangle returns the closest screen when none overlaps, so the intersection
            // test separates on-screen from off-screen.
            return System.Windows.Forms.Screen.FromRectangle(rect).Bounds.IntersectsWith(rect);
        }

        public void Dispose() {
            if (_measuringWindow == null) {
                return;
            }
            _measuringWindow.Closing -= CancelClosing;
            _measuringWindow.Close();
            _measuringWindow = null;
        }
    }
}
