/*
 * Joins a share space by sending the entered email, login ID and password as a "JoinByAdminEmail"
 * request. The first OK press sends no space ID and receives the list of spaces. Each space
 * becomes a radio button, disabled when its login failed. If exactly one usable space exists, it
 * is selected and the request is sent again. Otherwise the user picks a space and presses OK
 * again. Verification data from responses is kept in Result, and RunAsync(int) resends the request
 * with a code built from it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Main.Net;
using UiSupporting;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;
using WebApiCommon;
using WebApiCommon.License;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;
using Application = System.Windows.Application;
using Point = System.Windows.Point;

namespace Main.DbShare
{
    public partial class JoinByAdminEmailWindow : Window
    {
        private readonly UiGlobal _uiGlobal;
        private readonly UiLocker _uiLocker;
        private readonly ShareSpaceApiHelper _apiHelper;

        /// <summary>
        /// Holds the most recent non-null Verification from a response. GetVerification reads its
        /// Id and Pass whenever a code is supplied.
        /// </summary>
        public WebApiVerification.Response Result { get; private set; }

        public string Email => EmailTextBox.Text ?? "";
        public string LoginId => LoginIdTextBox.Text ?? "";
        public string Password => PassBox.Password ?? "";

        public JoinByAdminEmailWindow(UiGlobal uiGlobal)
        {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            _uiLocker = new UiLocker(MainPanel, null, this);
            _apiHelper = new ShareSpaceApiHelper(new NetHelper());
            // Hidden at first, so the first OK press always sends an empty space ID as a discovery
            // request.
            SpaceGroupBox.Visibility = Visibility.Collapsed;
            OkButton.Click += OkButtonClick;
        }

        private async void OkButtonClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(Email))
            {
                _uiGlobal.ShowMessage("メールアドレスを指定して下さい。", Title, MessageBoxButton.OK);
                return;
            }
            if(!StringUtility.IsValidEmail(Email, false))
            {
                _uiGlobal.ShowMessage("メールアドレスが不正です。", Title, MessageBoxButton.OK);
                return;
            }
            if (string.IsNullOrEmpty(LoginId))
            {
                _uiGlobal.ShowMessage("ログインIDを指定して下さい。", Title, MessageBoxButton.OK);
                return;
            }

            var spaceId = GetSpaceId();
            // The group box is visible only after several spaces were listed, and from then on a
            // selection is required.
            if (SpaceGroupBox.Visibility == Visibility.Visible && spaceId.IsEmpty)
            {
                _uiGlobal.ShowMessage("参加したい無料スペースを選択してください。", Title, MessageBoxButton.OK);
                return;
            }

            ShareSpaceResponse res;
            using (_uiLocker.Lock())
            {
                res = await RunInternal(spaceId, null);
                // A null result means ProcessResponse rejected the response. The window stays
                // open, and the lock is released when the using block exits.
                if (res == null) return;
            }

            // An empty ID means this was the discovery pass, so the response's ShareSpaces build
            // the radio list, replacing any earlier one.
            if (spaceId.IsEmpty)
            {
                var radios = res.Result.ShareSpaces.Select(CreateCheckbox).ToArray();
                SpacePanel.Children.Clear();
                foreach (var radio in radios)
                {
                    SpacePanel.Children.Add(radio);
                }

                // This also holds when ShareSpaces is empty, because All on an empty array is
                // true.
                if (radios.All(r => !r.IsEnabled))
                {
                    _uiGlobal.ShowMessage("入力した情報が正しくありません。", Title, MessageBoxButton.OK);
                    return;
                }

                // Example: one space with a successful login is checked automatically and sent
                // again. If that second request fails, the window closes without DialogResult.
                if (radios.Length == 1 && radios[0].IsEnabled)
                {
                    radios[0].IsChecked = true;
                    using (_uiLocker.Lock())
                    {
                        var res2 = await RunInternal(GetSpaceId(), null);
                        if (res2 == null)
                        {
                            Close();
                            return;
                        }
                    }
                }
                else
                {
                    // Several spaces were found, even if only one is enabled. The credential
                    // inputs are locked so the next OK press sends the same login with the chosen
                    // space.
                    InputGrid.IsEnabled = false;
                    SpaceGroupBox.Visibility = Visibility.Visible;
                    _uiGlobal.ShowMessage("複数の無料スペースが見つかりました。参加したい対象を選択して下さい。", Title, MessageBoxButton.OK);
                    return;
                }
            }

            // Reached after a successful request with a selected space, or after a successful
            // automatic resend for a single space.
            DialogResult = true;
            Close();
        }

        public async Task<bool> RunAsync(int code)
        {
            // Uses the currently checked space. True means the response passed ProcessResponse.
            return await RunInternal(GetSpaceId(), code) != null;
        }

        private async Task<ShareSpaceResponse> RunInternal(SpaceId spaceId, int? code)
        {
            // The same space ID fills TargetSpace and the login entry. On the discovery pass this
            // is the value of SpaceId.Empty.
            var req = new ShareSpaceRequest
            {
                TargetSpace = spaceId.Value,
                User = new SpaceUser
                {
                    LoginId = LoginId,
                    LoginPass = Password
                },
                UserLogins = new[]
                {
                    new UserLoginContent
                    {
                        Space = spaceId.Value, 
                        Id = LoginId, 
                        Pass = Password
                    }
                },
                Verification = GetVerification(code),
                Email = Email
            };

            var res = await _apiHelper.RunAsync("JoinByAdminEmail", req);
            if (!_uiGlobal.ProcessResponse(res, null)) return null;

            // A response without Verification keeps the earlier Result, so a later code request
            // can still use its Id and Pass.
            if (res.Verification != null)
            {
                Result = res.Verification;
            }

            return res;
        }

        private static RadioButton CreateCheckbox(ShareSpaceProperty property)
        {
            var ok = property.LoginResult.IsOk;
            // The Tag holds the SpaceId that GetSpaceId reads back. Spaces whose login failed get
            // a suffix and cannot be chosen.
            return new RadioButton
            {
                Content = property.Name + (ok ? null : " (ログイン失敗)"),
                IsEnabled = ok,
                Tag = property.GetSpaceId(),
                Margin = new Thickness(2),
            };
        }

        private SpaceId GetSpaceId()
        {
            var c = SpacePanel.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true);
            // With no checked button, or a Tag that is not a SpaceId, this returns SpaceId.Empty.
            return c?.Tag is SpaceId spaceId ? spaceId : SpaceId.Empty;
        }

        private WebApiVerification.Request GetVerification(int? code)
        {
            // Without a code, the request comes from WebApiVerification.GetRequestCode(). With a
            // code, a Code-type request is built from Result, so Result must already be set.
            return code == null ? WebApiVerification.GetRequestCode() : new WebApiVerification.Request
            {
                Type = WebApiVerification.RequestType.Code,
                Id = Result.Id,
                Pass = Result.Pass,
                Code = code.Value,
            };
        }
    }
}
