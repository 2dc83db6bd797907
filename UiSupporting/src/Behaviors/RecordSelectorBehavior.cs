/*
 * Lets an element inside a XamDataGrid widen the grid's record selector: the requested width goes
 * to the nearest ancestor grid's FieldLayoutSettings.RecordSelectorExtent and only ever enlarges
 * it.
 */
using System.Windows;
using Infragistics.Windows.DataPresenter;
using UiSupporting.UiUtilities;

namespace UiSupporting.Behaviors
{
    public class RecordSelectorBehavior
    {
        private const double DefaultMinWidth = 10.0;

        public static readonly DependencyProperty SelectorMinWidthProperty =
            DependencyProperty.RegisterAttached("SelectorMinWidth", typeof(double),
                typeof(RecordSelectorBehavior), new PropertyMetadata(DefaultMinWidth, OnSelectorMinWidthChanged));

        private static void OnSelectorMinWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback fires only on change, and the default of 10 is rejected anyway, so the
            // default never touches the grid.
            if (e.NewValue is double) {
                UpdateSelectorExtent(d, (double)e.NewValue);
            }
        }

        public static void SetSelectorMinWidth(DependencyObject d, double width)
        {
            UpdateSelectorExtent(d, width);
        }

        private static void UpdateSelectorExtent(DependencyObject obj, double width)
        {
            // Widths of 10 or less, NaN, no ancestor grid, or a width not above the current extent
            // leave the grid alone; for example 20 with extent 15 sets 20, while with extent 25
            // nothing changes.
            if (width <= DefaultMinWidth || double.IsNaN(width))
                return;
            var grid = ControlUtility.GetAncestorFromType<XamDataGrid>(obj, false);
            if (grid == null)
                return;
            var extent = grid.FieldLayoutSettings.RecordSelectorExtent;
            if (width <= extent)
                return;
            grid.FieldLayoutSettings.RecordSelectorExtent = width;
        }
    }
}
