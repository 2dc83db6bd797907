/*
 * Attached properties that place a UIElement, or an icon built from a style, inside a button, flat
 * button, border or ribbon button tool. UIContent does the placement and picks how by the target's
 * type. IconStyle and IconMargin build an image through ControlUtility.CreateIcon and store it as
 * UIContent, so both paths end in UIContentChanged. Ribbon tools get the element wrapped in a
 * Border inserted into a named grid of their template, deferred through ShownRunner.Start.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Infragistics.Windows;
using Infragistics.Windows.Ribbon;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;

namespace UiSupporting.Behaviors
{
    public static class ContentBehavior
    {
        /// <summary>
        /// Margin of 1 on every side; also returned by GetIconMargin when the stored value is not a
        /// Thickness.
        /// </summary>
        private static readonly Thickness DefaultIconMargin = new Thickness(1);

        /// <summary>
        /// Every change runs UIContentChanged with both the old and the new element, which the
        /// ribbon-tool path needs to remove the Border it added before.
        /// </summary>
        public static readonly DependencyProperty UIContentProperty =
            DependencyProperty.RegisterAttached("UIContent", typeof(UIElement),
                typeof(ContentBehavior), new PropertyMetadata(null, UIContentChanged));

        public static readonly DependencyProperty IconStyleProperty =
            DependencyProperty.RegisterAttached("IconStyle", typeof(Style),
                typeof(ContentBehavior), new PropertyMetadata(null, IconStyleChanged));

        public static readonly DependencyProperty IconMarginProperty =
            DependencyProperty.RegisterAttached("IconMargin", typeof(Thickness),
                typeof(ContentBehavior), new PropertyMetadata(DefaultIconMargin, IconMarginChanged));

        /// <summary>
        /// Type checks run in order and the first match wins; on a target of any other type the
        /// value is stored but shown nowhere.
        /// </summary>
        private static void UIContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var newChild = e.NewValue as UIElement;
            var oldChild = e.OldValue as UIElement;
            if (d is ButtonTool buttonTool) {
                SetupButtonTool(buttonTool, newChild, oldChild);
                return;
          }
            if (d is ToggleButtonTool toggle) {
                SetupButtonTool(toggle, newChild, oldChild);
                return;
            }
            if (d is Button button) {
                button.Content = newChild;
                return;
            }
            if (d is FlatButton flatButton) {
                flatButton.Child = newChild;
                return;
            }
            if (d is Border border) {
                border.Child = newChild;
                return;
            }
        }

        /// <summary>
        /// Wraps the element in a Border placed in the same grid row and column as the template
        /// part named textSmallGlow, so it overlays that cell. If chromeContentPanel or
        /// textSmallGlow is not found, the action returns and nothing is added.
        /// </summary>
        private static void SetupButtonTool(FrameworkElement buttonTool, UIElement element, UIElement oldElement)
        {
            Action action = () => {
                var grid = GetDescendantFromName<Grid>(buttonTool, "chromeContentPanel");
                if (grid == null)
                    return;
                var textSmallGlow = GetDescendantFromName<FrameworkElement>(grid, "textSmallGlow");
                if (textSmallGlow == null)
                    return;
                // Only a Border whose child is the old element is removed, so repeated assignments
                // replace rather than stack content; with a null old element nothing is removed.
                if (oldElement != null) {
                    var borderToRemove = grid.Children.OfType<Border>().FirstOrDefault(oldBorder => oldBorder.Child == oldElement);
                    if (borderToRemove != null) {
                        grid.Children.Remove(borderToRemove);
                    }
                }
                var border = new Border { Child = element };
                // Ties opacity to the tool's IsEnabled: enabled shows at 1, disabled dims to 0.2.
                var opacityBinding = new Binding {
                    Source = buttonTool,
                    Path = new PropertyPath("IsEnabled"),
                    Converter = new OpacityConverter()
                };
                border.SetBinding(UIElement.OpacityProperty, opacityBinding);
                border.SetValue(Grid.ColumnProperty, textSmallGlow.GetValue(Grid.ColumnProperty));
                border.SetValue(Grid.RowProperty, textSmallGlow.GetValue(Grid.RowProperty));
                grid.Children.Add(border);
            };
            ShownRunner.Start(buttonTool, action);
        }

        public static void SetUIContent(DependencyObject d, UIElement element)
        {
            d.SetValue(UIContentProperty, element);
        }

        public static UIElement GetUIContent(DependencyObject d)
        {
            return d.GetValue(UIContentProperty) as UIElement;
        }
        /// <summary>
        /// Each call builds a new image; because it goes through SetUIContent, the icon shown
        /// before arrives as the old element and is removed or replaced.
        /// </summary>
        private static void SetIconContent(DependencyObject d, Style style)
        {
            var image = ControlUtility.CreateIcon(style);
            image.Margin = GetIconMargin(d);
            SetUIContent(d, image);
        }
        private class OpacityConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Only a boxed true maps to 1; false, null or any non-bool value gives 0.2.
                return true.Equals(value) ? 1 : 0.2;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException("OpacityConverter.ConvertBack");
            }
        }

        private static void IconStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var style = e.NewValue as Style;
            if (style == null) {
                SetUIContent(d, null);
            } else {
                SetIconContent(d, style);
            }
        }

        /// <summary>
        /// The margin is read only when the icon is built, so a later margin change has to rebuild
        /// it; with no style there is no icon to rebuild.
        /// </summary>
        private static void IconMarginChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var style = GetIconStyle(d);
            if (style != null) {
                SetIconContent(d, style);
            }
        }

        public static void SetIconStyle(DependencyObject d, Style style)
        {
            d.SetValue(IconStyleProperty, style);
        }

        public static Style GetIconStyle(DependencyObject d)
        {
            return d.GetValue(IconStyleProperty) as Style;
        }
        public static void SetIconMargin(DependencyObject d, Thickness margin)
        {
            d.SetValue(IconMarginProperty, margin);
        }
        public static Thickness GetIconMargin(DependencyObject d)
        {
            var margin = d.GetValue(IconMarginProperty) as Thickness?;
            return margin ?? DefaultIconMargin;
        }
        /// <summary>
        /// A part that exists but is not a T yields null, the same as a missing part.
        /// </summary>
        private static T GetDescendantFromName<T>(DependencyObject parent, string name)
              where T : FrameworkElement
        {
            return Infragistics.Windows.Utilities.GetDescendantFromName(parent, name) as T;
        }

    }
}
