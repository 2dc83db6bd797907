/*
 * Shows a usage count as a horizontal bar whose width is scaled by count over a fixed maximum,
 * plus a text label.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

using UtilitiesLib.Basic;

namespace Main.Restricting
{
    class BarPart
    {
        private readonly Rectangle _barRect;
        private readonly TextBlock _usageText;
        private readonly int _max;

        public BarPart(Rectangle barRect, TextBlock usageText, int max)
        {
            _barRect = barRect;
            _usageText = usageText;
            this._max = max;
        }

        public void SetCount(int count, string text = null)
        {
            // A maximum of int.MaxValue means no limit, so the bar stays at zero width. Otherwise
            // count 30 with max 120 gives a scale of 0.25.
            var rate = _max == int.MaxValue ? 0.0 : (1.0 * count / _max);
            _barRect.RenderTransform = new ScaleTransform(rate, 1.0, 0, 0);
            _usageText.Text = text ?? StringUtility.ToCommaString(count);
        }

        /// <summary>
        /// Queues SetCount on the rectangle's dispatcher so that it can be called from a thread
        /// other than the UI thread.
        /// </summary>
        public void BeginSetCount(int count, string text = null)
        {
            System.Action action = () => SetCount(count, text);
            _barRect.Dispatcher.BeginInvoke(action);
        }
    }
}
