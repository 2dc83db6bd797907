using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Main.DbShare.UserControl;
using Main.Net;
using UiSupporting;
using UiSupporting.UiUtilities;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare
{
    /// <summary>
    /// ユーザー管理ウインドウ: 共有スペースのユーザーの一覧と、追加・編集・削除
    /// </summary>
    public partial class UserManagementWindow
    {
        private const string Caption = "ユーザー管理";
        private readonly UiGlobal _uiGlobal;
        private readonly SpaceId _spaceId;
        private readonly ShareSpaceApiHelper _apiHelper;
        private readonly UiLocker _uiLocker;
        private UsersInfo _usersInfo;

        public UserManagementWindow(UiGlobal uiGlobal, SpaceId spaceId, string spaceName)
        {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            _spaceId = spaceId;
            _apiHelper = new ShareSpaceApiHelper(new NetHelper());
            _uiLocker = new UiLocker(MainGrid);
            SpaceNameTextBlock.Text = spaceName;

            Loaded += async (a, b) => await LoadUsers();
            AddButton.Click += (a, b) => OpenUserWindow(null);
            // With nothing selected this passes null, and the window opens in add mode.
            EditButton.Click += (a, b) => OpenUserWindow((UserListBox.SelectedItem as UserItem)?.User);
            // A null user from an empty selection is ignored by DeleteUser.
            DeleteButton.Click += async (a, b) => await DeleteUser((UserListBox.SelectedItem as UserItem)?.User);
        }

        private async Task LoadUsers()
        {
            using (_uiLocker.Lock())
            {
                var response = await _apiHelper.RunAsync(ShareSpaceCommand.GetUsersInfo, new ShareSpaceRequest { TargetSpace = _spaceId.Value });
                // Hidden before the result is checked, so it disappears even when loading fails.
                InitializingMsgPane.IsShown = false;
                if (!_uiGlobal.ProcessResponse(response, Caption)) return;

                // Users may be null; the list and the groups passed to the dialog are then null
                // too.
                _usersInfo = response.Users;
                UserListBox.ItemsSource = _usersInfo?.AliveUsers?.Select(u => new UserItem(u)).ToArray();
            }
        }

        private void OpenUserWindow(SpaceUser user)
        {
            // The callback reloads the list after each save, while this dialog is still open.
            var window = new UserDescriptionWindow(_uiGlobal, _spaceId, user, true, _usersInfo?.AllGroups, async (spaceId, u) => await LoadUsers())
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            window.ShowDialog();
        }

        private async Task DeleteUser(SpaceUser user)
        {
            if (user == null) return;
            // The space administrator cannot be deleted.
            if (user.GetUserId() == SpaceUserId.SpaceAdmin)
            {
                _uiGlobal.ShowMessage("スペース管理者は削除出来ません。", Caption);
                return;
            }
            if (_uiGlobal.ShowMessage($"「{user.GetDisplayName()}」を削除しますか？", Caption, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            using (_uiLocker.Lock())
            {
                var response = await _apiHelper.RunAsync(ShareSpaceCommand.DeleteUser, new ShareSpaceRequest { TargetSpace = _spaceId.Value, User = user });
                // On failure the list is not reloaded.
                if (!_uiGlobal.ProcessResponse(response, Caption)) return;
            }
            // Reloads after the lock is released; LoadUsers takes its own lock.
            await LoadUsers();
        }

        /// <summary>
        /// 一覧の1行
        /// </summary>
        private class UserItem
        {
            public SpaceUser User { get; }
            /// <summary>
            /// For example, display name "Sales" and login ID "s01" show as "Sales (s01)".
            /// </summary>
            public string Text => $"{User.GetDisplayName()} ({User.LoginId})";

            public UserItem(SpaceUser user)
            {
                User = user;
            }
        }
    }
}
