/*
 * Collects a new administrator mail address and checks that it is non-empty and well formed, then
 * runs the caller-supplied RunAsync while the panel is locked. The dialog closes with DialogResult
 * true only when RunAsync returns true; otherwise it stays open for another attempt. RunAsync must
 * be set before OK is clicked.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using UiSupporting;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace Main.DbShare.UserControl {
  public partial class AdminUserMailChangeWindow {
    readonly UiGlobal _uiGlobal;
    readonly UiLocker _uiLocker;

    public Func<Task<bool>> RunAsync { get; set; }

    public string Email => EmailTextBox.Text ?? "";

    public AdminUserMailChangeWindow(UiGlobal uiGlobal) {
      InitializeComponent();
      _uiGlobal = uiGlobal;
      _uiLocker = new UiLocker(MainPanel, null, this);
      Loaded += (o, s) => EmailTextBox.Focus();
      OkButton.Click += OkButtonClick;
    }

    async void OkButtonClick(object sender, RoutedEventArgs e) {
      if (string.IsNullOrEmpty(Email)) {
        _uiGlobal.ShowMessage("メールアドレスを指定して下さい。", Title);
        return;
      }
      if (!StringUtility.IsValidEmail(Email)) {
        _uiGlobal.ShowMessage("メールアドレスが不正です。", Title);
        return;
      }

      using (_uiLocker.Lock()) {
        if (!await RunAsync()) {
          return;
        }
      }
      DialogResult = true;
      Close();
    }
  }
}
