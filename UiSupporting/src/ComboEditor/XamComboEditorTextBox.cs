/*
 * Wraps a XamComboEditor that accepts typed text, reaching into its inner SpecializedTextBox to
 * read and write that text. The inner box is looked up lazily on load, on keyboard focus, on
 * becoming visible and on each GetText call, and is then cached. Its TextChanged is raised again
 * as this control's TextChanged.
 */
using System.Windows.Controls;
using Infragistics.Controls.Editors;
using Infragistics.Controls.Editors.Primitives;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace UiSupporting.ComboEditor {
	/// <summary>XamComboEditor上のTextBoxを使いやすくするコントロールです</summary>
	public class XamComboEditorTextBox : XamComboEditor {
		#region 定数
		#endregion

		#region public・protected
		public XamComboEditorTextBox() {
			CustomValueEnteredAction = CustomValueEnteredActions.Allow;
			OpenDropDownOnTyping = false;
			Loaded += (a, b) => { SetupInnerTextBox(); };
			GotKeyboardFocus += (a, b) => { SetupInnerTextBox(); };
			IsVisibleChanged += (a, b) => {
				if (IsLoaded && IsVisible) {
					SetupInnerTextBox();
				}
			};
		}

		public string GetText() {
			SetupInnerTextBox();
			return _innerTextBox?.Text;
		}

		public int? GetIntValue() {
			string text = GetText().ToHankaku()?.Trim();
			if (text == null) {
				return null;
			}

			// Null text and text that int.TryParse rejects both give null.
			return int.TryParse(text, out int intText) ? intText : (int?)null;
		}

		public void SetIntValue(int value) {
			// Until the inner box has been found, the value goes to SelectedValue instead.
			if (_innerTextBox != null) {
				_innerTextBox.Text = value.ToString();
			} else {
				SelectedValue = value;
			}
		}
		#endregion

		#region 内部処理
		private void SetupInnerTextBox() {
			if (_innerTextBox != null) {
				return;
			}

			_innerTextBox = ControlUtility.GetInnerTextBox(this);
			// When no box is found, nothing is cached and a later trigger tries again. Once the
			// box is cached, the early return means the handler is attached only once.
			if (_innerTextBox == null) {
				return;
			}

			_innerTextBox.TextChanged += (sender, args) => {
				TextChanged?.Invoke(this, args);
			};
		}
		#endregion

		#region メンバ変数領域
		private SpecializedTextBox _innerTextBox;
		#endregion

		public event TextChangedEventHandler TextChanged;
	}
}
