/*
 * Wraps any content in MainBorder, raises Click when the left mouse button is pressed on it, and
 * shows a hover background while the pointer is over it, putting back the earlier background on
 * leave.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

#pragma warning disable 612

namespace UiSupporting.UserControls {
    [ContentProperty("Child")]
    public partial class FlatButton : UserControl {
        /// <summary>
        /// Hover background used when no resource named ButtonHoverBackgroundBrush can be found.
        /// </summary>
        private static readonly Brush DefaultBackgroundBrush = new SolidColorBrush(Color.FromRgb(0xFB, 0xDC, 0x6E));

        public UIElement Child {
            get => MainBorder.Child;
            set => MainBorder.Child = value;
        }

        public event EventHandler? Click;

        public FlatButton() {
            InitializeComponent();
            MainBorder.MouseEnter += BorderMouseEnter;
            MainBorder.MouseLeave += BorderMouseLeave;
            // Click fires on press rather than release, and marking the event handled stops it
            // from bubbling further.
            MainBorder.MouseLeftButtonDown += (sender, args) => {
                args.Handled = true;
                Click?.Invoke(this, EventArgs.Empty);
            };
        }

        private Brush? _backgroundBrush;

        private void BorderMouseEnter(object sender, MouseEventArgs e) {
            // The current background is saved so that leave can restore it.
            _backgroundBrush = MainBorder.Background;
            Brush? hoverBrush = TryFindResource("ButtonHoverBackgroundBrush") as Brush;
            MainBorder.Background = hoverBrush ?? DefaultBackgroundBrush;
        }

        private void BorderMouseLeave(object sender, MouseEventArgs e) {
            MainBorder.Background = _backgroundBrush;
        }
    }
}
