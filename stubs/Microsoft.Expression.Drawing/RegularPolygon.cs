// Stand-in for the Blend SDK's RegularPolygon shape (Microsoft.Expression.Drawing, not served): the properties that
// HoverPopup.xaml sets; it draws nothing.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/drawing", "Microsoft.Expression.Shapes")]

namespace Microsoft.Expression.Shapes
{
    public class RegularPolygon : Shape
    {
        public static readonly DependencyProperty PointCountProperty = DependencyProperty.Register(nameof(PointCount), typeof(double), typeof(RegularPolygon), new FrameworkPropertyMetadata(3d));
        public double PointCount { get => (double)GetValue(PointCountProperty); set => SetValue(PointCountProperty, value); }

        public static readonly DependencyProperty InnerRadiusProperty = DependencyProperty.Register(nameof(InnerRadius), typeof(double), typeof(RegularPolygon), new FrameworkPropertyMetadata(1d));
        public double InnerRadius { get => (double)GetValue(InnerRadiusProperty); set => SetValue(InnerRadiusProperty, value); }

        protected override Geometry DefiningGeometry => Geometry.Empty;
    }
}
