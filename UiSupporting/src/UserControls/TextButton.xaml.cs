/*
 * Provides a clickable text element whose Text and TextMargin dependency properties are bound onto
 * the inner MainTextBlock. Hovering MainBorder swaps its background for a hover brush and restores
 * the saved one on leave. A left-button press raises Click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace UiSupporting.UserControls
{
    /// <summary>
    /// Interaction logic for TextButton.xaml
    /// </summary>
    [ContentProperty("Text")]
    public partial class TextButton
    {
        /// <summary>
        /// Because of the ContentProperty attribute, content written inside the element in XAML
        /// sets this property.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof (string), typeof (TextButton));

        /// <summary>
        /// Defaults to a 1-unit margin on every side when not set.
        /// </summary>
        public static readonly DependencyProperty TextMarginProperty = DependencyProperty.Register("TextMargin", typeof (Thickness), typeof (TextButton),
                                                                                                   new PropertyMetadata(new Thickness(1)));

        /// <summary>
        /// Fallback hover colour, used when no ButtonHoverBackgroundBrush resource is found.
        /// </summary>
        private static readonly Brush DefaultBackgroundBrush = new SolidColorBrush(Color.FromRgb(251, 220, 110));

        /// <summary>
        /// Background saved on mouse enter so that mouse leave can put it back.
        /// </summary>
        private Brush _backgroundBrush;

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public Thickness TextMargin
        {
            get { return (Thickness)GetValue(TextMarginProperty); }
            set { SetValue(TextMarginProperty, value); }
        }

        public event EventHandler Click;

        public TextButton()
        {
            InitializeComponent();

            // Source = this makes the bindings follow this control's properties whatever the
            // DataContext is.
            MainTextBlock.SetBinding(TextBlock.TextProperty, new Binding { Source = this, Path = new PropertyPath("Text") });
            MainTextBlock.SetBinding(MarginProperty, new Binding { Source = this, Path = new PropertyPath("TextMargin") });

            MainBorder.MouseEnter += BorderMouseEnter;
            MainBorder.MouseLeave += BorderMouseLeave;
            // Click fires on press, not release. Marking the event handled stops the routed event
            // from bubbling to parent elements.
            MainBorder.MouseLeftButtonDown += (sender, args) =>
                                      {
                                          args.Handled = true;

                                          var handler = Click;
                                          if (handler != null)
                                              handler(this, EventArgs.Empty);
                                      };
        }

        private void BorderMouseEnter(object sender, MouseEventArgs e)
        {
            _backgroundBrush = MainBorder.Background;
            // TryFindResource returns null when the key is missing, and the 'as' cast gives null
            // for a non-Brush resource, so the default brush is used in either case.
            var hoverBrush = TryFindResource("ButtonHoverBackgroundBrush") as Brush;
            this.MainBorder.Background = hoverBrush ?? DefaultBackgroundBrush;
        }

        private void BorderMouseLeave(object sender, MouseEventArgs e)
        {
            MainBorder.Background = _backgroundBrush;
        }
    }
}
