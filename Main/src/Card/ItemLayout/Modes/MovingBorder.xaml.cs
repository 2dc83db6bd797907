/*
 * A WPF overlay frame that copies a base border's thickness and brush, is placed on a Canvas
 * around a rectangle with an optional pair of arrows, and ignores hit testing; it starts hidden,
 * and Hide collapses both the frame and all four arrows.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Main.Card.ItemLayout.Modes
{
    /// <summary>
    /// アイテムの移動中を表現する枠です。
    /// </summary>
    public partial class MovingBorder : UserControl
    {
        public enum Direction
        {
            None,
            Horizontal,
            Vertical,
        }

        /// <summary>
        /// Distance by which Show moves the overlay left or up when a horizontal or vertical arrow
        /// pair is shown.
        /// </summary>
        private const int ArrowSize = 16;

        public MovingBorder(Border baseBorder)
        {
            this.InitializeComponent();
            this.MainBorder.BorderThickness = baseBorder.BorderThickness;
            this.MainBorder.BorderBrush = baseBorder.BorderBrush;
            this.UpArrowPath.Fill = baseBorder.BorderBrush;
            this.LeftArrowPath.Fill = baseBorder.BorderBrush;
            this.RightArrowPath.Fill = baseBorder.BorderBrush;
            this.DownArrowPath.Fill = baseBorder.BorderBrush;
            // Hit testing is off, so mouse input goes to the elements beneath the frame rather
            // than to it.
            this.IsHitTestVisible = false;

            // Starts collapsed with every arrow hidden until Show is called.
            this.Hide();
        }
        public void Show(Rect rect, Direction direction)
        {
            var newRect = rect;

            // Horizontal and Vertical each shift one coordinate by ArrowSize and reveal one arrow
            // pair, then jump with goto to the shared placement step under None.
            switch (direction) {
                case Direction.Horizontal:
                    // Example: a rect at X=100 gives Canvas.Left 84, while Y and the size stay as
                    // in rect.
                    newRect.X -= ArrowSize;
                    LeftArrowPath.Visibility = Visibility.Visible;
                    RightArrowPath.Visibility = Visibility.Visible;
                    goto case Direction.None;
                case Direction.Vertical:
                    newRect.Y -= ArrowSize;
                    UpArrowPath.Visibility = Visibility.Visible;
                    DownArrowPath.Visibility = Visibility.Visible;
                    goto case Direction.None;
                case Direction.None:
                    this.SetValue(Canvas.LeftProperty, newRect.X);
                    this.SetValue(Canvas.TopProperty, newRect.Y);
                    // Size comes from the original rect, not newRect; only the position is
                    // shifted.
                    this.MainBorder.Width = rect.Width;
                    this.MainBorder.Height = rect.Height;
                    Visibility = Visibility.Visible;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("direction", direction, null);
            }
        }
        public void Hide()
        {
            // Show only ever makes arrows visible, so this reset is what clears an arrow pair left
            // from an earlier direction.
            Visibility = Visibility.Collapsed;
            UpArrowPath.Visibility = Visibility.Collapsed;
            LeftArrowPath.Visibility = Visibility.Collapsed;
            RightArrowPath.Visibility = Visibility.Collapsed;
            DownArrowPath.Visibility = Visibility.Collapsed;
        }
    }
}
