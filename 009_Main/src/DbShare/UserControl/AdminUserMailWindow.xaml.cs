using System;
using System.Threading.Tasks;
using System.Windows;
using UiSupporting;
using UiSupporting.UiUtilities;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;
using WebApiCommon.WebApiVerification;

namespace Main.DbShare.UserControl {
  public partial class AdminUserMailWindow {
    readonly UiGlobal _uiGlobal;
    readonly SpaceId _spaceId;
    readonly SpaceUserId _userId;
    readonly UiLocker _uiLocker;
    readonly ShareSpaceApiHelper _apiHelper;

    public Response Result { get; private set; }

    public AdminUserMailWindow(UiGlobal uiGlobal, SpaceId spaceId, SpaceUserId userId) {
      InitializeComponent();
      _uiGlobal = uiGlobal;
      _spaceId = spaceId;
      _userId = userId;
      _uiLocker = new UiLocker(EmailTextBox, null, this);
      var netHelper = new Net.NetHelper();
      _apiHelper = new ShareSpaceApiHelper(netHelper);
      ChangeButton.Click += ChangeButtonClick;
      CloseButton.Click += (o, s) => Close();
      Loaded += WindowLoaded;
    }

    async void WindowLoaded(object sender, RoutedEventArgs e) {
      using (_uiLocker.Lock()) {
        var res = await _apiHelper.RunCommand("GetAdminUserEmail", _spaceId, new WebApiAuthenticator(_userId, null, null), new SpaceUserIdRequest() { PurposeUserId = _userId });
        // Kept for the later code step, which sends its Id and Pass back; null when the call fails
        // or returns no verification.
        Result = res?.Verification;
        if (string.IsNullOrEmpty(Result?.OriginalValue)) {
          EmailTextBox.Text = "";
        } else {
          // The stored value is overwritten with the decrypted text, so OriginalValue holds plain
          // text from here on.
          Result.OriginalValue = VerificationUtility.DecryptToString(Result.OriginalValue);
          EmailTextBox.Text = Result.OriginalValue;
        }
      }
    }

    void ChangeButtonClick(object sender, RoutedEventArgs e) {
      var changeWindow = new AdminUserMailChangeWindow(_uiGlobal) {
        Owner = this,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
      };
      // The first call passes no code, so the server sends a confirmation code to the new address
      // instead of saving.
      changeWindow.RunAsync = () => ChangeEmail(changeWindow.Email, null);
      if (!changeWindow.ShowDialog().GetValueOrDefault()) {
        return;
      }

      var codeWindow = new InputVerificationCodeWindow(_uiGlobal, changeWindow.Email) {
        Owner = this,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
      };
      codeWindow.SetIconFrom(changeWindow);
      // The second call carries the code the user typed, together with the Id and Pass from the
      // load step.
      codeWindow.RunAsync = () => ChangeEmail(changeWindow.Email, codeWindow.Code);
      if (!codeWindow.ShowDialog().GetValueOrDefault()) {
        return;
      }
      Close();
    }

    async Task<bool> ChangeEmail(string email, int? code) {
      using (_uiLocker.Lock()) {
        var request = new ChangeAdminEmailRequest { PurposeUserId = _userId, Verification = GetVerification(code) };
        var res = await _apiHelper.RunCommand("ChangeAdminUserEmail", _spaceId, new WebApiAuthenticator(_userId, null, null), request);
        if (res == null) {
          // エラーは ShareSpaceUiHelper.GetResponse(Post) の内で表示済み
          return false;
        }
        switch (res.Result) {
        default:
          // Unknown results fall through to return false, so the calling dialog stays open.
          MessageBox.Show("未定義エラーです", res.Result.ToString());
          break;
        case ShareSpaceResult.ErrorAlreadyExists:
          _uiGlobal.ShowErrorMessage("入力されたメールアドレスは、すでに他のアカウントに登録されています", "メール変更");
          return false;
        case ShareSpaceResult.SaveSuccess:
          _uiGlobal.ShowInformationMessage("管理者のメールアドレスを変更しました", Title);
          return true;
        case ShareSpaceResult.ErrorInvalidCode1:
        case ShareSpaceResult.ErrorInvalidCode2:
          _uiGlobal.ShowErrorMessage("確認用コードが正しくありません。");
          return true; // false だと修正画面が閉じてしまうので、ここでは ture で通す
        case ShareSpaceResult.VerificationCodeSent:
          _uiGlobal.ShowInformationMessage("確認コードをメールで送信しました。");
          return true;
        }

        return false;
      }
    }

    Request GetVerification(int? code) {
      if (code == null) {
        return VerificationUtility.GetRequestCode();
      } else {
        // Needs Result from the load step; if that load gave no verification, this dereferences
        // null.
        return new Request { Type = RequestType.CodeAndPass, Id = Result.Id, Pass = Result.Pass, Code = code.Value };
      }
    }
  }
}
