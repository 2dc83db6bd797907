/*
 * Displays an integer depth as a row of small styled rectangles in a WPF user control. Setting
 * Layer, from code or a binding, fires OnLayerChanged, which rebuilds MainPanel's children through
 * SetLayer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Themes;

namespace Main.DbShare.Permissions
{
    public partial class GroupLayerPane : System.Windows.Controls.UserControl
    {
        public GroupLayerPane()
        {
            InitializeComponent();
        }

        public int Layer
        {
            get { return (int)GetValue(LayerProperty); }
            set { SetValue(LayerProperty, value); }
        }

        /// <summary>
        /// The default of 0 shows no rectangles, and the change callback does not run for that
        /// default.
        /// </summary>
        public static readonly DependencyProperty LayerProperty =
            DependencyProperty.Register("Layer", typeof(int), typeof(GroupLayerPane),
                new PropertyMetadata(0, OnLayerChanged));

        private static void OnLayerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is GroupLayerPane thisControl))
                return;


            if (e.NewValue is int layerValue)
            {
                thisControl.SetLayer(layerValue);
            }
        }

        private void SetLayer(int layer)
        {
            // Clearing first makes each change replace the row rather than append to it; zero or
            // negative values leave it empty.
            MainPanel.Children.Clear();

            if(layer <= 0)
                return;

            var style = IconDictionary.GetStyle("MiniRightLabelStyle");
            for (int i = 0; i < layer; i++)
            {
                // For example, a Layer of 3 adds three rectangles, each spaced by a 3-unit right
                // margin.
                Rectangle rect = new Rectangle
                {
                    Style = style,
                    Margin = new Thickness(0, 0, 3, 0)
                };
                MainPanel.Children.Add(rect);
            }
        }
    }
}
