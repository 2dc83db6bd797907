/*
 * Builds a small gray triangle pinned to the bottom-right corner of its container, with a diagonal
 * resize cursor. It brightens from 0.2 to full opacity while hovered and, on a left click, shows a
 * fixed explanatory message through the supplied UiGlobal rather than resizing anything itself.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using UiSupporting;

namespace Main.Card.Item
{
    // テキスト入力欄の複数行対応時の右下のマークを表示
    internal static class LongTextCornerGrip
    {
        /// <summary>
        /// Opacity used while the pointer is away from the grip; MouseLeave restores it after
        /// MouseEnter raised it to 1.
        /// </summary>
        private const double NormalOpacity = 0.2;

        public static FrameworkElement Create(UiGlobal uiGlobal)
        {
            var path = new Path
            {
                Cursor = Cursors.SizeNWSE,
                Fill = Brushes.Gray,
                Data = Geometry.Parse("M 10,0 h 10 v -10 z"),
                Opacity = NormalOpacity,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            path.MouseEnter += (a, b) => { path.Opacity = 1; };
            path.MouseLeave += (a, b) => { path.Opacity = NormalOpacity; };
            path.MouseLeftButtonDown += (a, b) => { ShowMessage(uiGlobal); };

            return path;
        }

        private static void ShowMessage(UiGlobal uiGlobal)
        {
            uiGlobal.ShowMessage("ウィンドウサイズを大きくすると長いテキストの入力欄も大きくなります。\nただし、タブのあるカードではタブとの境界をドラッグで広げて下さい。");
        }
    }
}
