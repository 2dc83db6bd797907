/*
 * Handles the first step of turning on user control for a share space. It collects the
 * administrator login ID (prefilled with a default), a password typed twice and a mail address,
 * checks them in that order, and sends EnableUserControl asking for a confirmation code. The
 * response's verification data is kept in Result, and DetermineUserControlWindow later calls
 * GetRequest with the entered code, which resends the same fields with a code check built from
 * Result. The dialog closes with DialogResult true only when RunCommand returns non-null.
 */
using System.Windows;
using UiSupporting;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;
using static WebApiCommon.WebApiVerification;

namespace Main.DbShare.UserControl {
  public partial class EnableUserControlWindow {
    const string DefaultAdminId = "admin";

    readonly UiGlobal _uiGlobal;
    readonly ShareDbManagement _management;
    readonly SpaceId _spaceId;
    readonly UiLocker _uiLocker;

    public string LoginId => LoginIdTextBox.Text ?? "";
    public string Password1 => Password1Box.Password ?? "";
    public string Password2 => Password2Box.Password ?? "";
    public string Email => EmailTextBox.Text ?? "";
    public Response Result { get; private set; }

    public EnableUserControlWindow(UiGlobal uiGlobal, ShareDbManagement management, SpaceId spaceId) {
      InitializeComponent();
      _uiGlobal = uiGlobal;
      _management = management;
      _spaceId = spaceId;
      _uiLocker = new UiLocker(MainPanel, null, null);
      LoginIdTextBox.Text = DefaultAdminId;
      OkButton.Click += OkButtonClick;
    }

    async void OkButtonClick(object sender, RoutedEventArgs e) {
      if (string.IsNullOrEmpty(LoginId)) {
        _uiGlobal.ShowMessage("ログインIDを指定して下さい。", Title);
        return;
      }
      if (string.IsNullOrEmpty(Password1)) {
        _uiGlobal.ShowMessage("パスワードを指定して下さい。", Title);
        return;
      }
      // Only Password1 is sent; Password2 serves only for this match check.
      if (Password1 != Password2) {
        _uiGlobal.ShowMessage("パスワード(確認)が一致しません。", Title);
        return;
      }

      if (string.IsNullOrEmpty(Email)) {
        _uiGlobal.ShowMessage("メールアドレスを指定して下さい。", Title);
        return;
      }
      if (!StringUtility.IsValidEmail(Email)) {
        _uiGlobal.ShowMessage("メールアドレスが不正です。", Title);
        return;
      }

      // The panel is locked while the request runs; the early return still unlocks it when the
      // using block disposes the lock, and the dialog stays open.
      using (_uiLocker.Lock()) {
        var request = GetRequest(null);
        var res = await _management.RunCommand("EnableUserControl", request);
        if (res == null) {
          return;
        }
        // Must be set before GetRequest is called with a code, because GetVerification reads
        // Result.Id and Result.Pass.
        Result = res.Verification;
      }
      DialogResult = true;
      Close();
    }

    Request GetVerification(int? code) {
      if (code == null) {
        return GetRequestCode();
      } else {
        return new Request { Type = RequestType.VerifyCode, Id = Result.Id, Pass = Result.Pass, Code = code.Value };
      }
    }

    /// <summary>
    /// The request for "EnableUserControl": the administrator's login, the mail address (sent as
    /// TargetName) and the verification step (code null: send a code; otherwise check it).
    /// </summary>
    internal ShareSpaceRequest GetRequest(int? code) {
      return new ShareSpaceRequest {
        TargetSpace = _spaceId.Value,
        TargetName = Email,
        User = new SpaceUser { LoginId = LoginId, LoginPass = Password1 },
        Verification = GetVerification(code),
      };
    }
  }
}
