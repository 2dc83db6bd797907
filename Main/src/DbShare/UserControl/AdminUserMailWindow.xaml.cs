/*
 * Shows and changes the administrator mail address of one share-space user through a two-step
 * server exchange. On load it fetches the current address and the verification data into Result.
 * The Change button first opens AdminUserMailChangeWindow, whose OK sends the new address and asks
 * for a code, then InputVerificationCodeWindow, whose OK sends the same address with the entered
 * code. Both dialogs call ChangeEmail through their RunAsync delegates and stay open while it
 * returns false. GetVerification builds the code check from the Id and Pass kept in Result, so the
 * steps must run in this order.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using UiSupporting;
using UiSupporting.UiUtilities;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;
using static WebApiCommon.WebApiVerification;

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
        var request = new ShareSpaceRequest { TargetSpace = _spaceId.Value, User = new SpaceUser { User = _userId.Value } };
        var res = await _apiHelper.RunAsync(ShareSpaceCommand.GetAdminUserEmail, request);
        // On a failed response, res is set to null so that Result and the text box are cleared
        // instead of being filled from the error.
        if (!_uiGlobal.ProcessResponse(res, Title)) {
          res = null;
        }
        Result = res?.Verification;
        EmailTextBox.Text = res?.Email ?? "";
      }
    }

    void ChangeButtonClick(object sender, RoutedEventArgs e) {
      var changeWindow = new AdminUserMailChangeWindow(_uiGlobal) {
        Owner = this,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
      };
      // The lambda reads Email when it runs, so the address sent is the one in the box at the
      // moment OK is clicked.
      changeWindow.RunAsync = () => ChangeEmail(changeWindow.Email, null);
      if (!changeWindow.ShowDialog().GetValueOrDefault()) {
        return;
      }

      var codeWindow = new InputVerificationCodeWindow(_uiGlobal, changeWindow.Email) {
        Owner = this,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
      };
      codeWindow.SetIconFrom(changeWindow);
      // Sends the first dialog's address again, now with the entered code; cancelling either
      // dialog returns without closing this window.
      codeWindow.RunAsync = () => ChangeEmail(changeWindow.Email, codeWindow.Code);
      if (!codeWindow.ShowDialog().GetValueOrDefault()) {
        return;
      }
      Close();
    }

    async Task<bool> ChangeEmail(string email, int? code) {
      using (_uiLocker.Lock()) {
        var request = new ShareSpaceRequest {
          TargetSpace = _spaceId.Value,
          TargetName = email,
          User = new SpaceUser { User = _userId.Value },
          Verification = GetVerification(code),
        };
        var res = await _apiHelper.RunAsync(ShareSpaceCommand.UpdateAdminUserEmail, request);
        // The error (and a wrong code) is shown here; false keeps the calling dialog open.
        if (!_uiGlobal.ProcessResponse(res, "メール変更")) {
          return false;
        }
        if (code == null) {
          // The code step sends back the Id and Pass of this request.
          Result = res.Verification ?? Result;
          _uiGlobal.ShowMessage("確認コードをメールで送信しました。", Title);
          return true;
        }
        _uiGlobal.ShowMessage("管理者のメールアドレスを変更しました", Title);
        return true;
      }
    }

    Request GetVerification(int? code) {
      if (code == null) {
        // GetRequestCode comes from WebApiVerification through the static using and builds the
        // request that asks for a code.
        return GetRequestCode();
      } else {
        // Pairs the code with the Id and Pass that Result holds from the send-code step.
        return new Request { Type = RequestType.VerifyCode, Id = Result.Id, Pass = Result.Pass, Code = code.Value };
      }
    }
  }
}
