/*
 * Shows a gray message area that holds either text in a text block or one element in a grid,
 * chosen by the type of the value given. Setting the attached Message property goes through
 * OnMessageChanged to the Message setter, which sorts the value in SetMessage.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace UiSupporting.UserControls
{
    /// <summary>
    /// グレーメッセージ表示領域。メッセージのみの場合はメッセージのプロパティにパースしてそのまま代入できる
    /// </summary>
    [ContentProperty("Message")]
    public partial class GrayMessagePane : UserControl
    {
        /// <summary>
        /// Typed as object so either a string or a UIElement can be given.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.RegisterAttached("Message", typeof(object), typeof(GrayMessagePane), new PropertyMetadata(OnMessageChanged));

        public GrayMessagePane()
        {
            InitializeComponent();
        }

        public object Message
        {
            // Reads only the text block's text, never an element placed in the grid.
            get => MessageTextBlock.Text ?? string.Empty;
            set => SetMessage(value ?? string.Empty);
        }

        private void SetMessage(object value)
        {
            // Values that are neither string nor UIElement are ignored; null arrives as an empty
            // string and clears the text.
            if (value is string str)
            {
                MessageTextBlock.Text = str;
            }
            else if (value is UIElement element)
            {
                // Clearing first leaves only the new element in the grid.
                ContentGrid.Children.Clear();
                ContentGrid.Children.Add(element);
            }
        }

        private static void OnMessageChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var view = sender as GrayMessagePane;
            // The property is attached, so it can be set on other objects, which are skipped here.
            if (view == null)
            {
                return;
            }

            view.Message = e.NewValue;
        }
    }
}
