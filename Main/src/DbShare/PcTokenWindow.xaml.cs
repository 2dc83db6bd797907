/*
 * Shows a PC token. The window opens with a fetching text and with the text box and copy button
 * disabled. SetPcToken fills in the token, adds the validity hours when positive, and enables both
 * controls; Copy puts the text box contents on the clipboard.
 */
using System.Windows;
using System.Windows.Controls;

using UiSupporting;
using UiSupporting.UiUtilities;
using WebApiCommon.ShareSpace;

namespace Main.DbShare {
	/// <summary>
	/// PcTokenWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class PcTokenWindow : Window {
		public PcTokenWindow(UiGlobal uiGlobal) {
			InitializeComponent();
			this.TokenTextBox.Text = "取得中...";
			this.TokenTextBox.IsEnabled = false;
			this.CopyButton.IsEnabled = false;

			this.CopyButton.Click += (_, __) => {
				// Reads the text box at click time.
				uiGlobal.SetClipboard(this.TokenTextBox.Text);
			};
		}

		public void SetPcToken(TokenInfo tokenInfo) {
			this.TokenTextBox.Text = tokenInfo.Token;
			// A zero or negative LimitHours leaves TokenLimitTextBlock unchanged.
			if(0 < tokenInfo.LimitHours) {
				this.TokenLimitTextBlock.Text = $"・トークンの有効期限は {tokenInfo.LimitHours} 時間です。";
			}
			this.TokenTextBox.IsEnabled = true;
			this.CopyButton.IsEnabled = true;
		}
	}
}
