/*
 * Shows a PC token with its expiry time, lets the user copy it, and can reissue it. The
 * constructor shows the item it is given. The update button asks for confirmation, locks the
 * panel, and requests a fresh item with the second argument true. The text is refreshed only when
 * an item comes back. The management object and terminal id are not stored as fields; they are
 * captured by the update handler.
 */
using Main.Data;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using UiSupporting;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using WebApiCommon.License;

namespace Main.DbShare {
    /// <summary>
    /// DbSharePcTokenWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class DbSharePcTokenWindow : Window {
        private readonly UiGlobal _uiGlobal;
        private readonly UiLocker _uiLocker;

        public DbSharePcTokenWindow(UiGlobal uiGlobal, ShareDbManagement management, TerminalId terminalId, PcTokenItem pcTokenItem, bool showNotJoinMsg) {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            _uiLocker = new UiLocker(BasePanel, null, this);

            // The not-joined notice is collapsed unless the caller asks for it.
            NotJoinGrid.Visibility = showNotJoinMsg ? Visibility.Visible : Visibility.Collapsed;

            UsageHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.vendor.example/_share/"));

            UpdateText(pcTokenItem);

            InputTokenHelpLink.SetContent(new InputPcTokenHelpPane());
            // management and terminalId live only in this closure, so UpdatePcToken receives them
            // as arguments on each click.
            UpdateButton.Click += async (a, b) => {
                await UpdatePcToken(management, terminalId);
            };
            CopyButton.Click += (a, b) => uiGlobal.SetClipboard(TokenTextBox.Text);
        }

        private void UpdateText(PcTokenItem pcTokenItem) {
            TokenTextBox.Text = pcTokenItem.Token;
            // UtcTicks is read as a UTC instant and converted to local time, so on a UTC+9 machine
            // the shown limit is nine hours later than the stored value.
            var limit = new DateTime(pcTokenItem.UtcTicks, DateTimeKind.Utc).ToLocalTime();
            LimitTextBlock.Text = limit.ToString("yyyy/MM/dd HH:mm");
        }

        private async Task UpdatePcToken(ShareDbManagement management, TerminalId terminalId) {
            string msg = "PCトークンを更新すると古いトークンは無効になります。PCトークンを更新しますか？";
            // Any answer other than OK, including Cancel, returns before anything is requested.
            if (_uiGlobal.ShowMessage(msg, Title, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                return;
            using (_uiLocker.Lock()) {
                var pcTokenItem = await management.GetPcTokenItem(terminalId, true);
                // When no item comes back, the old token and limit stay on screen.
                if (pcTokenItem == null)
                    return;
                UpdateText(pcTokenItem);
            }
        }
    }
}
