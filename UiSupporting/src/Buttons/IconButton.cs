using System.Windows;
using System.Windows.Controls;

namespace UiSupporting.Buttons {
	/// <summary>
	/// A button captioned by Text (shown as its content unless content is given).
	/// </summary>
	public class IconButton : Button {
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
			nameof(Text), typeof(string), typeof(IconButton),
			new PropertyMetadata(null, (d, e) => ((IconButton)d).TextChanged((string)e.OldValue, (string)e.NewValue)));

		public string Text {
			get => (string)GetValue(TextProperty);
			set => SetValue(TextProperty, value);
		}

		private void TextChanged(string oldText, string newText) {
			// Content given in XAML is kept; content that only showed the old text follows the text.
			if (Content == null || Equals(Content, oldText)) {
				Content = newText;
			}
		}
	}
}
