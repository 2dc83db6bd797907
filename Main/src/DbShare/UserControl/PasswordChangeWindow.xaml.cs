/*
 * Lets a user change their password in a shared space, or switch to logging in with no password.
 * The OK handler checks that the two new entries match unless the no-password box is ticked. It
 * then locks the panel and sends a ChangeUserPassword request carrying the current login ID and
 * password plus the new one. DialogResult is set to true only when the response is accepted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Main.Net;
using UiSupporting;
using UiSupporting.UiUtilities;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare.UserControl
{
    /// <summary>
    /// PasswordChangeWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PasswordChangeWindow
    {
        private readonly UiGlobal _uiGlobal;
        private readonly SpaceId _spaceId;
        private readonly SpaceUserId _userId;
        private readonly string _loginId;
        private readonly ShareSpaceApiHelper _apiHelper;
        private readonly UiLocker _uiLocker;

        public string CurrentPassword
        {
            get => CurrentPasswordBox.Password;
            // A null value is written as an empty string; the two new-password setters below do
            // the same.
            set => CurrentPasswordBox.Password = value ?? "";
        }

        public string NewPassword1
        {
            get => New1PasswordBox.Password;
            set => New1PasswordBox.Password = value ?? "";
        }

        public string NewPassword2
        {
            get => New2PasswordBox.Password;
            set => New2PasswordBox.Password = value ?? "";
        }

        public bool IsNoPass
        {
            // An unchecked box and an indeterminate one both count as false.
            get => NoPassCheckBox.IsChecked ?? false;
            set => NoPassCheckBox.IsChecked = value;
        }

        public PasswordChangeWindow(
            UiGlobal uiGlobal,
            SpaceId spaceId,
            SpaceUserId userId,
            string loginId,
            string displayName)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;
            _spaceId = spaceId;
            _userId = userId;
            _loginId = loginId;
            _apiHelper = new ShareSpaceApiHelper(new NetHelper());
            _uiLocker = new UiLocker(MainPanel);

            // With an empty or null display name the null prefix adds nothing, so only the base
            // sentence is shown; a name such as Admin is placed in quotes before it.
            HeadTextBlock.Text = (string.IsNullOrEmpty(displayName) ? null : ("「" + displayName + "」の"))
                + "パスワードを変更します。";

            NoPassHelpLink.SetHelp
                ( "パスワードを入力しなくてもログイン出来るようになります。\n"
                + "誰でも利用出来るユーザーなどでご利用下さい。"
                );

            OkButton.Click += OkButtonClick;
        }

        private async void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // With no-password chosen the new fields are ignored, so a mismatch there does not
            // block the request.
            if (!IsNoPass && NewPassword1 != NewPassword2)
            {
                _uiGlobal.ShowMessage("新しいパスワードが一致しません。", "パスワード変更");
                return;
            }

            // The lock is disposed when the block ends, including on the early return after a
            // rejected response, so the panel can be used again for a retry.
            using (_uiLocker.Lock())
            {
                var password = GetNewPassword();

                var request = new ShareSpaceRequest
                {
                    TargetSpace = _spaceId.Value,
                    OrgUser = new SpaceUser { User = _userId.Value, LoginId = _loginId, LoginPass = CurrentPassword },
                    NewPass = password,
                };
                var response = await _apiHelper.RunAsync(ShareSpaceCommand.ChangeUserPassword, request);

                if (!_uiGlobal.ProcessResponse(response, "パスワード変更")) return;
            }

            DialogResult = true;
        }

        /// <summary>
        /// A null result means a password-free login in the request built by OkButtonClick.
        /// </summary>
        public string GetNewPassword()
            => IsNoPass ? null : NewPassword1;
    }
}
