/*
 * Lets the user request a free share space under a name they type. The constructor prefills a
 * default name for the free space type and wires the help links and the get button. The click
 * handler rejects an empty name, locks the panel while it waits for the request, and sets a
 * positive dialog result only when the request returns something.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using UiSupporting;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using WebApiCommon.ShareSpace;

namespace Main.DbShare {
    /// <summary>
    /// DbShareFreeSpaceWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class DbShareFreeSpaceWindow : Window {
        private readonly UiGlobal _uiGlobal;
        private readonly ShareDbManagement _management;
        private readonly UiLocker _uiLocker;

        public DbShareFreeSpaceWindow(UiGlobal uiGlobal, ShareDbManagement management) {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            _management = management;
            _uiLocker = new UiLocker(BasePanel, null, this);
            UsageHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.vendor.example/_share/"));
            NameTextBox.Text = ShareSpaceCommand.GetShareSpaceDefaultName(ShareSpaceType.Free);
            BuyHelpLink.SetAction(() => _uiGlobal.JumpWebPage("https://www.vendor.example/_buy_option/"));
            GetButton.Click += GetButtonClick;
        }

        private async void GetButtonClick(object sender, RoutedEventArgs e) {
            var name = NameTextBox.Text;
            // Only null or "" is rejected here, so a name made of spaces is passed on to the
            // request.
            if (string.IsNullOrEmpty(name)) {
                _uiGlobal.ShowMessage("共有スペース名を入力して下さい。", Title);
                return;
            }
            // The lock covers only the awaited request; Close runs after it is released even when
            // the result is null, leaving DialogResult unset.
            using (_uiLocker.Lock()) {
                var result = await _management.GetFreeSpace(name);
                if (result != null)
                    DialogResult = true;
            }
            Close();
        }
    }
}
