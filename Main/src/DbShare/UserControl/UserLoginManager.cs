/*
 * Keeps, per shared space, which spaces use user control, their known users and the outcome of the
 * latest login, and stores saved login entries in a JSON file at a path fixed when the single
 * instance is created. Server data arrives through AddResult, AddSuccessLogin and UpdateUserInfo
 * and is held only in memory. Saved entries are read back through Load or LoadInternal and written
 * through UpdateAndSaveContent or ClearAutoLogin. File access runs under the shared MutexHelper,
 * while the in-memory dictionaries take no lock. LoginCheck ties these together by trying the
 * saved entries, then looping through password-change or login dialogs until it succeeds or gives
 * up.
 */
using DataStructure;
using DataStructure.Permissions;
using UtilitiesLib.Basic;
using UtilitiesLib.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using UiSupporting;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;
using WebApiCommon.ShareSpace.Permissions;

namespace Main.DbShare.UserControl
{
    class UserLoginManager
    {
        /// <summary>
        /// Per-space facts taken from server data: whether user control is on and a user-id-to-user
        /// map used for display names.
        /// </summary>
        private class SpaceInfo
        {
            public bool UseUserControl { get; set; }
            /// <summary>
            /// A later entry with the same user id replaces an earlier one, so when AddResult adds
            /// alive users and then deleted users, a deleted entry wins for a repeated id.
            /// </summary>
            public void AddUsers(UserInfoResult[] users)
            {
                if (users == null) return;
                foreach (var user in users)
                    UserInfoDic[user.GetUserId()] = user;
            }
            public Dictionary<SpaceUserId, UserInfoResult> UserInfoDic { get; } = new Dictionary<SpaceUserId, UserInfoResult>();
        }
        /// <summary>
        /// Outcome of one login attempt for a space; UserInfo is settable so UpdateUserInfo can
        /// refresh it in place.
        /// </summary>
        private class LoginResult
        {
            public UserLoginContent Content { get; }
            public bool Success { get; }
            public UserInfoResult UserInfo { get; set; }
            public SpaceDetailPermissionsContent SpacePermissions { get; }
            /// <summary>
            /// Unpacks a server check result, taking only the space part of the user's permissions,
            /// or null when there are none.
            /// </summary>
            public LoginResult(UserLoginContent content, ShareSpaceProperty.UserLoginCheckResult checkResult) : this(content, checkResult.IsOk, checkResult.UserInfo, checkResult.UserPermissions?.Space)
            { }
            public LoginResult(UserLoginContent content, bool success, UserInfoResult userInfo, SpaceDetailPermissionsContent spacePermissions)
            {
                Content = content; Success = success; UserInfo = userInfo; SpacePermissions = spacePermissions;
            }
        }

        /// <summary>
        /// Single shared instance created lazily by GetInstance.
        /// </summary>
        private static UserLoginManager _manager;
        /// <summary>
        /// Process-wide flag so the auto-login notice is shown at most once, however many spaces
        /// log in.
        /// </summary>
        private static bool _hasShownAutoLoginOnMessage = false;
        /// <summary>
        /// Full path of the login JSON file, combined from the directory and the setting-suffixed
        /// file name.
        /// </summary>
        private readonly string _dataPath;
        /// <summary>
        /// Guards every read and write of the login file; GetInstance locks the same mutex while
        /// creating the instance.
        /// </summary>
        private readonly MutexHelper _mutex;
        private readonly Dictionary<SpaceId, SpaceInfo> _spaceInfoDic = new Dictionary<SpaceId, SpaceInfo>();
        /// <summary>
        /// Latest login result per space, held only in memory; GetUserLoginDataContent and
        /// GetUserLoginDataSet overlay it on the file contents.
        /// </summary>
        private readonly Dictionary<SpaceId, LoginResult> _userLoginResultDic = new Dictionary<SpaceId, LoginResult>();

        private UserLoginManager(string dataPath, MutexHelper mutex)
        {
            _dataPath = dataPath;
            _mutex = mutex;
        }
        private IDisposable Lock()
        {
            return _mutex.Lock();
        }

        /// <summary>
        /// Only the first call creates the instance, so later calls with a different dir or
        /// appSetting still get the manager bound to the first path.
        /// </summary>
        public static UserLoginManager GetInstance(string dir, MutexHelper mutex, Data.AppSetting appSetting)
        {
            using (mutex.Lock())
            {
                string filename = appSetting.AddSettingSuffix("user_login.json"),
                    path = Path.Combine(dir, filename);

                if (_manager == null)
                {
                    _manager = new UserLoginManager(path, mutex);
                }
                return _manager;
            }
        }
        /// <summary>
        /// Sets the flag before showing the message, so only the first call in the process shows
        /// it.
        /// </summary>
        public static void ShowAutoLoginOnMessage(UiGlobal uiGlobal, Window ownerWindow)
        {
            if (_hasShownAutoLoginOnMessage) return;
            _hasShownAutoLoginOnMessage = true;

            uiGlobal.ShowMessage("自動ログインがオンです。別のユーザーでログインするには、ユーザー名をクリックして「自動ログイン」をオフにし、アプリを再起動して下さい。",
                "ログイン", MessageBoxButton.OK, ownerWindow);
        }

        public string GetDisplayUserName(SpaceId spaceId, SpaceUserId userId)
        {
            return _spaceInfoDic.TryGetValue(spaceId, out var spaceInfo)
                && spaceInfo.UserInfoDic.TryGetValue(userId, out var user)
                ? user.GetDisplayName() : null;
        }
        public bool UseUserControl(SpaceId spaceId)
        {
            return _spaceInfoDic.TryGetValue(spaceId, out var spaceInfo)
                && spaceInfo.UseUserControl;
        }
        /// <summary>
        /// A space without user control, or one not known from AddResult, counts as logged in;
        /// otherwise a stored successful result is required.
        /// </summary>
        public bool IsLoginSuccess(SpaceId spaceId)
        {
            return !UseUserControl(spaceId)
                || _userLoginResultDic.TryGetValue(spaceId, out var result) && result.Success;
        }
        public UserInfoResult GetLoginUserInfo(SpaceId spaceId)
        {
            return _userLoginResultDic.TryGetValue(spaceId, out var result) ? result.UserInfo : null;
        }
        /// <summary>
        /// Returns a holder with null permissions when user control is off or no login result is
        /// stored, so callers always get a non-null holder.
        /// </summary>
        public SpacePermissionsHolder GetLoginUserSpacePermissionsHolder(SpaceId spaceId)
        {
            if (!UseUserControl(spaceId)) return new SpacePermissionsHolder((SpaceDetailPermissionsContent)null);

            return _userLoginResultDic.TryGetValue(spaceId, out var result)
                ? new SpacePermissionsHolder(result.SpacePermissions)
                : new SpacePermissionsHolder((SpaceDetailPermissionsContent)null);
        }

        /// <summary>
        /// The first pass records space info for every space; the second pass stores a login result
        /// only for spaces that have both a server login result and a matching entry in userLogins.
        /// </summary>
        public void AddResult(ShareSpaceProperty[] shareSpaces, UserLoginContent[] userLogins)
        {
            if (shareSpaces == null) return;

            foreach (var space in shareSpaces)
            {
                var spaceId = space.GetSpaceId();
                if (!_spaceInfoDic.TryGetValue(spaceId, out var info))
                    _spaceInfoDic[spaceId] = info = new SpaceInfo();
                info.UseUserControl = space.UseUserControl;
                info.AddUsers(space.AliveUsers);
                info.AddUsers(space.DeletedUsers);
            }

            if (userLogins == null) return;
            // ToDictionary throws if two entries in userLogins share a space id.
            var userLoginDic = userLogins.ToDictionary(u => u.GetSpaceId());

            foreach (var space in shareSpaces)
            {
                var result = space.LoginResult;
                if (result == null) continue;

                var spaceId = space.GetSpaceId();
                if (userLoginDic.TryGetValue(spaceId, out var userLogin))
                {
                    _userLoginResultDic[spaceId] = new LoginResult(userLogin, result);
                }
            }
        }
        /// <summary>
        /// Clones the content so later changes to the caller's object, such as a password edit, do
        /// not reach the stored result.
        /// </summary>
        public void AddSuccessLogin(UserLoginContent content, UserInfoResult userInfo, SpaceDetailPermissionsContent spacePermissionsContent)
        {
            content = JsonUtility.SerializingClone(content);
            _userLoginResultDic[content.GetSpaceId()] = new LoginResult(content, true, userInfo, spacePermissionsContent);
        }
        public void ClearUserLoginResult(SpaceId spaceId)
        {
            _userLoginResultDic.Remove(spaceId);
        }
        public void UpdateUserInfo(SpaceId spaceId, SpaceUser user)
        {
            UpdateUserInfo(spaceId, user?.GetUserInfoResult());
        }
        /// <summary>
        /// Updates both the space's user map and, when the logged-in user has the same id, the
        /// stored login result, so display names and the current user stay in step.
        /// </summary>
        public void UpdateUserInfo(SpaceId spaceId, UserInfoResult userInfo)
        {
            if (spaceId.IsEmpty || userInfo == null) return;
            var userId = userInfo.GetUserId();
            if (_spaceInfoDic.TryGetValue(spaceId, out var space))
            {
                space.UserInfoDic[userId] = userInfo;
            }

            if (_userLoginResultDic.TryGetValue(spaceId, out var userLogin)
                && userLogin.UserInfo?.GetUserId() == userId)
            {
                userLogin.UserInfo = userInfo;
            }
        }

        /// <summary>
        /// Starts from every saved entry, including those without auto-login, then overwrites each
        /// space that has an in-memory login result with its content.
        /// </summary>
        public UserLoginDataSet GetUserLoginDataSet()
        {
            var dataSet = new UserLoginDataSet(Load(true));
            foreach (var pair in _userLoginResultDic)
            {
                dataSet.Update(pair.Key, pair.Value.Content);
            }
            return dataSet;
        }
        public UserLoginContent[] GetUserLoginContent(bool includeNoAutoLoginData = false)
        {
            return GetUserLoginDataContent(includeNoAutoLoginData).Select(c => c.Content).ToArray();
        }
        /// <summary>
        /// Merges saved entries with in-memory results: an in-memory result replaces the content of
        /// a saved entry for the same space but keeps its AutoLogin flag, while a space with no
        /// saved entry gets a new entry with AutoLogin off. A null file gives an empty dictionary.
        /// </summary>
        public UserLoginDataContent[] GetUserLoginDataContent(bool includeNoAutoLoginData)
        {
            var contents = Load(includeNoAutoLoginData)
                ?.ToDictionary(c => c.Content.GetSpaceId()) ?? new Dictionary<SpaceId, UserLoginDataContent>();
            foreach (var login in _userLoginResultDic.Values)
            {
                var spaceId = login.Content.GetSpaceId();
                var content = JsonUtility.SerializingClone(login.Content);
                if (contents.TryGetValue(spaceId, out var c))
                {
                    c.Content = content;
                }
                else
                {
                    contents[spaceId] = new UserLoginDataContent { AutoLogin = false, Content = content };
                }
            }
            return contents.Values.ToArray();
        }
        /// <summary>
        /// Reads, merges and writes under one lock, so another writer cannot change the file
        /// between the load and the save.
        /// </summary>
        public void UpdateAndSaveContent(UserLoginDataContent userLoginDataContent)
        {
            using (Lock())
            {
                var merged = MergeContents(LoadInternal(), userLoginDataContent);
                SaveInternal(merged);
            }
        }
        /// <summary>
        /// With saved entries A and B and a new entry for B's space, B's slot in the loaded array
        /// is replaced and the same array is returned. A new entry for another space is appended,
        /// giving a new array. An empty or missing file yields just the new entry.
        /// </summary>
        private static UserLoginDataContent[] MergeContents(UserLoginDataContent[] contents, UserLoginDataContent content)
        {
            if (contents == null || contents.Length == 0)
            {
                return new[] { content };
            }
            var space = content.Content.Space;
            for (var i = 0; i < contents.Length; i++)
            {
                // Matches on the Space value of the content, not on GetSpaceId.
                if (contents[i].Content.Space == space)
                {
                    contents[i] = content;
                    return contents;
                }
            }
            return new List<UserLoginDataContent>(contents) { content }.ToArray();
        }
        private void Save(UserLoginDataContent[] contents)
        {
            using (Lock()) SaveInternal(contents);
        }
        /// <summary>
        /// Writes the serialized entries as a string inside an outer object, tagged with the hash
        /// of the path string; LoadInternal rejects data whose tag does not match.
        /// </summary>
        private void SaveInternal(UserLoginDataContent[] contents)
        {
            var userLoginDataContents = new UserLoginDataContents
            {
                Sub = _dataPath.GetHashCode(),
                Contents = AdjustContents(contents)
            };

            var managerContent = new UserLoginManagerContent { Data = JsonUtility.StringSerialize(userLoginDataContents, true) };
            JsonUtility.SaveObject(managerContent, _dataPath, false);
        }

        /// <summary>
        /// Works on a clone, so clearing the password of entries without auto-login does not alter
        /// the caller's array or the in-memory results.
        /// </summary>
        private static UserLoginDataContent[] AdjustContents(UserLoginDataContent[] contents)
        {
            contents = JsonUtility.SerializingClone(contents);
            foreach (var content in contents)
            {
                if (!content.AutoLogin)
                {
                    content.Content.Pass = null;
                }
            }
            return contents;
        }
        /// <summary>
        /// With includeNoAutoLoginData false, only auto-login entries are returned; a missing file
        /// still gives null.
        /// </summary>
        private UserLoginDataContent[] Load(bool includeNoAutoLoginData = true)
        {
            using (Lock())
            {
                var contents = LoadInternal();
                return includeNoAutoLoginData
                    ? contents
                    : contents?.Where(c => c.AutoLogin).ToArray();
            }
        }
        /// <summary>
        /// Returns null when the file is missing, has no data string, or was written with a
        /// different path hash.
        /// </summary>
        private UserLoginDataContent[] LoadInternal()
        {
            var data = JsonUtility.LoadObject<UserLoginManagerContent>(_dataPath, false)?.Data;
            if (data == null) return null;

            var contents = JsonUtility.StringDeserialize(data, typeof(UserLoginDataContents), true) as UserLoginDataContents;
            return contents?.Sub == _dataPath.GetHashCode()
                ? contents.Contents : null;
        }

        /// <summary>
        /// Loops over login attempts: count 0 uses only saved auto-login entries, and later rounds
        /// use only the entry just edited in a dialog. It returns on success, on a deleted
        /// database, or when the user cancels.
        /// </summary>
        public UserLoginCheckData LoginCheck(UiGlobal uiGlobal, DbId shareDbId, Window ownerWindow, Action errorAction = null)
        {
            string error = null;
            var management = new ShareDbManagement(uiGlobal);
            // Captures the last error message from the management object, so a null check result
            // can still carry a message.
            management.ErrorOccurred += (sender, args) => error = args.Message;

            var loginDataContents = GetUserLoginDataContent(false);

            for (var count = 0; ; count++)
            {
                error = null;
                var contents = loginDataContents.Select(c => c.Content).ToArray();
                var result = management.UserLoginCheck(shareDbId, contents) ?? new UserLoginResult { ErrorMsg = error };

                var resultSpaceId = result.GetSpaceId();
                // Picks the entry for the space the server answered for: first among the entries
                // just sent, then among all saved entries, else a new entry holding only the
                // space.
                var loginData = loginDataContents.FirstOrDefault(c => c.Content.GetSpaceId() == resultSpaceId)
                    ?? GetUserLoginDataContent(true).FirstOrDefault(c => c.Content.GetSpaceId() == resultSpaceId)
                    ?? new UserLoginDataContent { Content = new UserLoginContent { Space = result.Space } };

                if (result.Ok && !result.IsInitialPass)
                {
                    // Only a login reached through a dialog or password change is saved; a
                    // first-try success already matches what is on file.
                    if (count > 0)
                    {
                        UpdateAndSaveContent(loginData);
                        if(loginData.AutoLogin)
                            ShowAutoLoginOnMessage(uiGlobal, ownerWindow);
                    }
                    AddSuccessLogin(loginData.Content, result.User, result.Permissions?.Space);
                    return new UserLoginCheckData(UserLoginCheckResult.Success, loginData.Content, result.User, result.Permissions, result.DbInfo);
                }
                // Runs after every failed attempt, including an initial-password result, before
                // any retry.
                errorAction?.Invoke();

                if (!result.Ok)
                {
                    // On the first try a continuable error shows no message box, because the login
                    // dialog that follows reports it; later or non-continuable errors are shown.
                    if ((count > 0 || !result.Continuable))
                    {
                        uiGlobal.ShowMessage(result.ErrorMsg ?? "エラーが発生しました。");
                    }
                }

                if (result.DbDeleted)
                {
                    return UserLoginCheckData.Error(UserLoginCheckResult.DbDeleted);
                }

                if (result.Ok && result.IsInitialPass)
                {
                    // A successful change writes the new password into loginData.Content, so the
                    // next round logs in with it.
                    if (ChangeInitialPassword(uiGlobal, result, loginData.Content, ownerWindow))
                    {
                        loginDataContents = new[] { loginData };
                        continue;
                    }
                    return UserLoginCheckData.Error(UserLoginCheckResult.FailOrCancel);
                }
                if (result.Continuable)
                {
                    // On the first try, an entry with a login id but no stored password leads the
                    // dialog to open with AutoLoginCheck instead of the server's error type.
                    var errorType = count == 0 && !string.IsNullOrEmpty(loginData.Content?.Id) && string.IsNullOrEmpty(loginData.Content?.Pass)
                        ? UserLoginErrorType.AutoLoginCheck : result.ErrorType;
                    var loginWindow = new UserLoginWindow(result.SpaceName, loginData, errorType);
                    SetWindowLocation(loginWindow, ownerWindow);
                    // On OK, the loop retries with the same loginData object that was handed to
                    // the dialog.
                    if (loginWindow.ShowDialog() == true)
                    {
                        loginDataContents = new[] { loginData };
                        continue;
                    }
                    return UserLoginCheckData.Error(UserLoginCheckResult.FailOrCancel);
                }
                return UserLoginCheckData.Error(UserLoginCheckResult.FailOrCancel);
            }
        }
        /// <summary>
        /// Pre-fills the current password from the login content and, only on OK, replaces that
        /// content's password with the new one.
        /// </summary>
        public static bool ChangeInitialPassword(UiGlobal uiGlobal, UserLoginResult result, UserLoginContent loginContent, Window ownerWindow)
        {
            uiGlobal.ShowMessage("初期パスワードのため、パスワードの変更が必要です。");

            var user = result.User;
            var changeWindow = new PasswordChangeWindow(uiGlobal, result.GetSpaceId(), user.GetUserId(), user.LoginId, user.GetDisplayName())
            {
                CurrentPassword = loginContent.Pass
            };
            SetWindowLocation(changeWindow, ownerWindow);
            var success = changeWindow.ShowDialog() == true;
            if (success)
                loginContent.Pass = changeWindow.GetNewPassword();
            return success;
        }
        /// <summary>
        /// Centers on the owner only when it is visible; otherwise the dialog is centered on the
        /// screen and has no owner.
        /// </summary>
        private static void SetWindowLocation(Window window, Window ownerWindow)
        {
            if (ownerWindow?.IsVisible == true)
            {
                window.Owner = ownerWindow;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        /// <summary>
        /// An empty id, a missing file or a space with no saved entry all give false; the first
        /// saved entry for the space decides.
        /// </summary>
        public bool IsAutoLogin(SpaceId spaceId)
        {
            if (spaceId.IsEmpty) return false;

            var dataContents = Load();
            if (dataContents == null) return false;

            foreach (var c in dataContents)
            {
                if (c.Content.GetSpaceId() == spaceId)
                    return c.AutoLogin;
            }
            return false;
        }
        /// <summary>
        /// Saves a clone of the in-memory login content with auto-login on; it fails when the space
        /// has no stored result or that result has no content.
        /// </summary>
        public bool SetAutoLoginOn(SpaceId spaceId)
        {
            if (spaceId.IsEmpty) return false;

            if (!_userLoginResultDic.TryGetValue(spaceId, out var result)) return false;
            var loginData = result.Content;
            if (loginData == null) return false;

            var content = new UserLoginDataContent
            {
                AutoLogin = true,
                Content = JsonUtility.SerializingClone(loginData)
            };
            UpdateAndSaveContent(content);
            return true;
        }
        /// <summary>
        /// Clears the saved password and flag for the first matching entry only, saving while still
        /// holding the lock, and leaves the in-memory login result as it is.
        /// </summary>
        public void ClearAutoLogin(SpaceId spaceId)
        {
            if (spaceId.IsEmpty) return;

            using (Lock())
            {
                var dataContents = LoadInternal();
                if(dataContents == null) return;

                foreach (var c in dataContents)
                {
                    if (c.Content.GetSpaceId() == spaceId)
                    {
                        c.Content.Pass = null;
                        c.AutoLogin = false;
                        SaveInternal(dataContents);
                        return;
                    }
                }
            }
        }
        public static bool ShowAutoLoginClearMessage(UiGlobal uiGlobal, string caption)
        {
            return uiGlobal.ShowMessage("自動ログインの設定を解除しますか？\n解除するとPCに保存されたパスワードがクリアされ、共有DBを開く度に手動でログインが必要になります。",
                caption, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }
    }

    /// <summary>
    /// Outer file shape: the serialized UserLoginDataContents is stored as a single string.
    /// </summary>
    public class UserLoginManagerContent
    {
        public string Data { get; set; }
    }
    /// <summary>
    /// Sub holds the hash of the file path that LoadInternal compares against; Contents holds one
    /// entry per space.
    /// </summary>
    public class UserLoginDataContents
    {
        public int Sub { get; set; }
        public UserLoginDataContent[] Contents { get; set; }
    }
    /// <summary>
    /// A saved login for one space; AdjustContents drops Pass from entries whose AutoLogin is false
    /// when they are saved.
    /// </summary>
    public class UserLoginDataContent
    {
        public bool AutoLogin { get; set; }
        public UserLoginContent Content { get; set; }
    }
}
