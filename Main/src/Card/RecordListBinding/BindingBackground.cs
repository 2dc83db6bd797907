/*
 * Animates a highlight rectangle across the width of a base element. Showing grows it from the
 * left edge to the base element's width, and hiding shrinks it toward the right edge. Only one
 * storyboard is tracked at a time: a new call stops the old one, and the completion handler
 * ignores storyboards that have been replaced.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Main.Card.RecordListBinding
{
    internal class BindingBackground
    {
        private const double AnimationSec = 0.2;

        private static readonly Brush BackgroundBrush = new SolidColorBrush(Color.FromRgb(0xff, 0xff, 0xe6));

        private readonly Rectangle _rectangle;
        private readonly FrameworkElement _baseElement;

        private Storyboard _storyboard;


        public BindingBackground(Rectangle rectangle, FrameworkElement baseElement)
        {
            _rectangle = rectangle;
            _baseElement = baseElement;

            rectangle.Fill = BackgroundBrush;
            // Starting at width 0 keeps the rectangle invisible until the first Show(true).
            rectangle.Width = 0;
        }

        public void Show(bool isShown)
        {
            // Stopping and removing the running storyboard lets the new animation start from its
            // own From value instead of competing with the old one.
            if (_storyboard != null)
            {
                _storyboard.Stop();
                _storyboard.Remove();
                _storyboard = null;
            }

            // Left alignment makes growth start at the left edge; right alignment makes the shrink
            // collapse toward the right edge.
            _rectangle.HorizontalAlignment = isShown ? HorizontalAlignment.Left : HorizontalAlignment.Right;

            var animationPositive = new DoubleAnimation
            {
                From = isShown ? 0 : _baseElement.ActualWidth,
                To = isShown ? _baseElement.ActualWidth : 0,
                Duration = new Duration(TimeSpan.FromSeconds(AnimationSec))
            };
            animationPositive.SetValue(Storyboard.TargetProperty, _rectangle);
            animationPositive.SetValue(Storyboard.TargetPropertyProperty, new PropertyPath("Width"));

            var storyboard = new Storyboard();
            storyboard.Children.Add(animationPositive);

            storyboard.Completed += (_, _) =>
            {
                // Ignores a Completed event from a storyboard that a later Show call has already
                // replaced.
                if (_storyboard != storyboard)
                {
                    return;
                }

                storyboard.Remove();
                _storyboard = null;

                if (isShown)
                {
                    // After showing, the fixed width is cleared and the rectangle stretches, so it
                    // follows later size changes of its container.
                    _rectangle.HorizontalAlignment = HorizontalAlignment.Stretch;
                    _rectangle.ClearValue(FrameworkElement.WidthProperty);
                }
            };

            _storyboard = storyboard;
            storyboard.Begin();
        }
    }
}
