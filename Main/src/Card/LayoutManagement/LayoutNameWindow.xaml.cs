/*
 * Modal dialog that collects a layout name and memo; DialogResult becomes true only when OK is
 * pressed with a non-empty name, so closing or cancelling leaves ShowDialog returning false.
 */
using System.Windows;
using System.Windows.Threading;
using UiSupporting;

namespace Main.Card.LayoutManagement {
	public partial class LayoutNameWindow : Window {
		private readonly UiGlobal _uiGlobal;
		public string LayoutName {
			get => NameTextBox.Text;
			set => NameTextBox.Text = value;
		}
		public string Memo {
			get => MemoTextBox.Text;
			set => MemoTextBox.Text = value;
		}

		public LayoutNameWindow(UiGlobal uiGlobal) {
			InitializeComponent();
			_uiGlobal = uiGlobal;
			Loaded += WindowLoaded;
			OkButton.Click += OkButtonClick;
			CancelButton.Click += (a, b) => Close();
		}

		private void WindowLoaded(object sender, RoutedEventArgs e) {
			// Deferred to Loaded priority so the select-all and focus run after the window has
			// finished loading.
			Dispatcher.BeginInvoke(new System.Action(() => {
				NameTextBox.SelectAll();
				NameTextBox.Focus();
			}), DispatcherPriority.Loaded);
		}

		private void OkButtonClick(object sender, RoutedEventArgs e) {
			// An empty name keeps the dialog open after showing a message.
			if (string.IsNullOrEmpty(NameTextBox.Text)) {
				_uiGlobal.ShowMessage("レイアウト名を指定して下さい。", Title);
				return;
			}
			DialogResult = true;
			Close();
		}
	}
}
