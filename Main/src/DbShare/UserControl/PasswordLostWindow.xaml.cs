/*
 * Runs a two-step reset of the space administrator's password. After a yes/no confirmation, the
 * reset button sends ResetAdminUserPassword with a fresh verification request. If that is
 * accepted, it keeps the returned verification and email and closes with DialogResult true. The
 * caller then passes the code to RunWidthCode, which sends the same command again with the saved
 * verification Id and Pass plus that code, and picks the administrator from the returned users.
 * RunWidthCode therefore depends on Result having been set by a successful first step.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Main.Net;
using UiSupporting;
using UiSupporting.UiUtilities;
using WebApiCommon;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;
using static WebApiCommon.WebApiVerification;

namespace Main.DbShare.UserControl
{
    /// <summary>
    /// PasswordLostWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PasswordLostWindow
    {
        private const string Caption = "リセット実行";
        private readonly UiGlobal _uiGlobal;
        private readonly SpaceId _spaceId;
        private readonly UiLocker _uiLocker;
        private readonly ShareSpaceApiHelper _apiHelper;

        /// <summary>
        /// Verification data from the first step, reused for the code step.
        /// </summary>
        public Response Result { get; private set; }
        public string Email { get; private set; }
        public SpaceUser AdminUser { get; private set; }

        public PasswordLostWindow(UiGlobal uiGlobal, SpaceId spaceId)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;
            _spaceId = spaceId;
            _uiLocker = new UiLocker(MainPanel, null, this);

            var netHelper = new NetHelper();
            _apiHelper = new ShareSpaceApiHelper(netHelper);
            ResetButton.Click += ResetButtonClick;
        }

        private async void ResetButtonClick(object sender, RoutedEventArgs e)
        {
            if (_uiGlobal.ShowMessage("スペース管理者のパスワードをリセットします。よろしですか？", Caption, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            ShareSpaceResponse response;
            using (_uiLocker.Lock())
            {
                // A null code makes GetVerification build the initial verification request.
                response = await RunInternal(null);
            }

            if (!_uiGlobal.ProcessResponse(response, Caption)) return;

            Result = response.Verification;
            Email = response.Email;

            DialogResult = true;

            Close();
        }

        /// <summary>
        /// Unlike the button path, this does not lock the UI while the request runs.
        /// </summary>
        public async Task<bool> RunWidthCode(int code)
        {
            var response = await RunInternal(code);
            if (!_uiGlobal.ProcessResponse(response, Caption)) return false;

            // If Users or AliveUsers is missing, or no living user has the admin ID, AdminUser
            // stays null while the method still returns true.
            AdminUser = response.Users
                ?.AliveUsers
                ?.FirstOrDefault(u => u.GetUserId() == SpaceUserId.SpaceAdmin);

            return true;
        }

        private async Task<ShareSpaceResponse> RunInternal(int? code)
        {
            var request = new ShareSpaceRequest { TargetSpace = _spaceId.Value, Verification = GetVerification(code) };
            return await _apiHelper.RunAsync(ShareSpaceCommand.ResetAdminUserPassword, request);
        }

        private Request GetVerification(int? code)
        {
            if (!code.HasValue) return WebApiVerification.GetRequestCode();
            return new Request
            {
                Type = RequestType.Code,
                Id = Result.Id,
                Pass = Result.Pass,
                Code = code.Value,
            };
        }
    }
}
