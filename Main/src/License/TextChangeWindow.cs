using System.Windows;
using System.Windows.Controls;

namespace Main.License
{
    /// <summary>
    /// Asks for a new text (a name) of at most maxLength characters; DialogResult true with <see cref="Text"/>
    /// on OK.
    /// </summary>
    public class TextChangeWindow : Window
    {
        private readonly TextBox _textBox;

        /// <summary>
        /// Leading and trailing spaces are trimmed, so callers never get them and an all-space
        /// entry counts as empty.
        /// </summary>
        public string Text => _textBox.Text.Trim();

        public TextChangeWindow(string title, string text, int maxLength)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            // MaxLength limits only what the user types. A longer text passed in is shown in full.
            // A maxLength of 0 means no limit.
            _textBox = new TextBox {Text = text ?? "", MaxLength = maxLength, Width = 300, Margin = new Thickness(8)};
            var okButton = new Button {Content = "OK", IsDefault = true, Width = 80, Margin = new Thickness(4)};
            var cancelButton = new Button {Content = "キャンセル", IsCancel = true, Width = 80, Margin = new Thickness(4)};
            okButton.Click += (a, b) =>
            {
                // An empty text or one of only spaces leaves the dialog open with no DialogResult.
                // Cancel still closes it with false.
                if (Text.Length == 0)
                    return;
                DialogResult = true;
            };

            var buttons = new StackPanel {Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(4)};
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock {Text = title + ":", Margin = new Thickness(8, 8, 8, 0)});
            panel.Children.Add(_textBox);
            panel.Children.Add(buttons);
            Content = panel;

            // Focus and selection wait for Loaded, so the first keystroke replaces the old text.
            Loaded += (a, b) =>
            {
                _textBox.Focus();
                _textBox.SelectAll();
            };
        }
    }
}
