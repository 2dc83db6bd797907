/*
 * Defines the command strings a share-space web API request can carry, maps commands to a
 * UserControlType, and declares the request, response and helper shapes that travel with them.
 * IsVerifySpaceCommand and GetUserControlType both read one private dictionary, so
 * IsVerifySpaceCommand is true exactly for its keys. GetUserControlType also resolves two commands
 * that are not keys, EnableUserControl and ResetAdminUserPassword, through a switch.
 * SpaceControlTypeSet then marks the control types that demand an ID and password.
 * ShareSpaceResponseLog.GetInstance turns a ShareSpaceResponse into a slimmer copy for logging by
 * a JSON round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WebApiCommon.Db;
using WebApiCommon.ShareSpace.Permissions;
using WebApiCommon.ShareSpace.UserControl;
using UtilityTime = UtilitiesLib.Basic.TimeUtility;

namespace WebApiCommon.ShareSpace
{
    /// <summary>
    /// Command strings are matched exactly and case-sensitively, both by the switch in
    /// GetUserControlType and by the default comparer of the dictionary below, so a request must
    /// send the constant's text verbatim.
    /// </summary>
    public static class ShareSpaceCommand
    {
        /// <summary>
        /// 指定スペースidに関連付いている情報の取得。
        /// </summary>
        public const string GetInfo = "GetInfo";

        /// <summary>
        /// クラウドリソースの空き容量取得。
        /// </summary>
        public const string GetFreeSpace = "GetFreeSpace";

        /// <summary>
        /// スペース名の変更。
        /// </summary>
        public const string RenameSpace = "RenameSpace";

        /// <summary>
        /// Pcトークンの発行。
        /// </summary>
        public const string IssuePcToken = "IssuePcToken";

        /// <summary>
        /// Pcトークンを検証して取得したスペースへの参加（field_count=0）。
        /// </summary>
        public const string JoinByPcToken = "JoinByPcToken";

        /// <summary>
        /// 端末IDを検証して取得したスペースへのチェックイン（field_count=0）。
        /// </summary>
        public const string JoinByTerminalId = "JoinByTerminalId";

        /// <summary>
        /// 管理者ユーザーメールアドレスを検証して取得したスペースへの参加（field_count=0）。
        /// </summary>
        public const string JoinByAdminEmail = "JoinByAdminEmail";

        /// <summary>
        /// 作業中ファイルのアップロードUriの取得。
        /// </summary>
        public const string GetUploadFileUri = "GetUploadFileUri";

        /// <summary>
        /// DB登録。
        /// </summary>
        public const string RegisterDb = "RegisterDb";

        /// <summary>
        /// DB削除。
        /// </summary>
        public const string DeleteDb = "DeleteDb";

        /// <summary>
        /// DBの名前の変更。
        /// </summary>
        public const string RenameDb = "RenameDb";

        /// <summary>
        /// スペースへの参加解除。
        /// </summary>
        public const string ReleaseTerminal = "ReleaseTerminal";

        /// <summary>
        /// 端末名の変更。
        /// </summary>
        public const string RenameThisTerminalName = "RenameThisTerminalName";

        /// <summary>
        /// DBの履歴の取得。
        /// </summary>
        public const string GetDbHistory = "GetDbHistory";

        /// <summary>
        /// 詳細履歴情報の取得
        /// </summary>
        public const string GetDetailHistoryInfo = "GetDetailHistoryInfo";

        /// <summary>
        /// DBの復元。
        /// </summary>
        public const string RestoreDb = "RestoreDb";

        /// <summary>
        /// DB（ゴミ箱）の復元。
        /// </summary>
        public const string RestoreTrashDb = "RestoreTrashDb";

        /// <summary>
        /// ユーザー制御の有効化。
        /// </summary>
        public const string EnableUserControl = "EnableUserControl";

        /// <summary>
        /// ユーザー制御の無効化（ユーザーの全体削除含む）
        /// </summary>
        public const string DisableUserControl = "DisableUserControl";

        /// <summary>
        /// ユーザーログイン認証。
        /// </summary>
        public const string UserLoginCheck = "UserLoginCheck";

        /// <summary>
        /// ユーザー制御履歴の取得
        /// </summary>
        public const string GetUserControlHistory = "GetUserControlHistory";

        /// <summary>
        /// ユーザー情報の取得
        /// </summary>
        public const string GetUsersInfo = "GetUsersInfo";

        /// <summary>
        /// ユーザーの追加
        /// </summary>
        public const string AddUser = "AddUser";

        /// <summary>
        /// ユーザーの更新
        /// </summary>
        public const string UpdateUser = "UpdateUser";

        /// <summary>
        /// ユーザーの削除
        /// </summary>
        public const string DeleteUser = "DeleteUser";

        /// <summary>
        /// 操作中ユーザーのパスワードの変更
        /// </summary>
        public const string ChangeUserPassword = "ChangeUserPassword";

        /// <summary>
        /// 操作中ユーザーのパスワードの再発行。
        /// </summary>
        public const string ResetUserPassword = "ResetUserPassword";

        /// <summary>
        /// 管理者ユーザーのパスワードの再発行。
        /// </summary>
        public const string ResetAdminUserPassword = "ResetAdminUserPassword";

        /// <summary>
        /// ユーザー権限の取得
        /// </summary>
        public const string GetPermissions = "GetPermissions";

        /// <summary>
        /// ユーザー権限の更新
        /// </summary>
        public const string UpdatePermissions = "UpdatePermissions";

        /// <summary>
        /// 管理者ユーザーメールアドレスの取得。
        /// </summary>
        public const string GetAdminUserEmail = "GetAdminUserEmail";

        /// <summary>
        /// 管理者ユーザーメールアドレスの更新。
        /// </summary>
        public const string UpdateAdminUserEmail = "UpdateAdminUserEmail";

        /// <summary>
        /// True only for keys of UserLoginCommandDictionary, so commands such as GetInfo,
        /// IssuePcToken, JoinByAdminEmail, UserLoginCheck and EnableUserControl return false. A
        /// null command makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public static bool IsVerifySpaceCommand(string spaceCommand)
        {
            return UserLoginCommandDictionary.ContainsKey(spaceCommand);
        }

        /// <summary>
        /// Resolves a command in two steps: the switch handles the two commands kept out of the
        /// login dictionary, and everything else is looked up in that dictionary.
        /// </summary>
        public static UserControlType GetUserControlType(string spaceCommand)
        {
            switch (spaceCommand)
            {
                // EnableUserControl is not a dictionary key, so IsVerifySpaceCommand returns false
                // for it, yet it still maps to a type that SpaceControlTypeSet lists.
                case EnableUserControl:
                    return UserControlType.EnableUserControl;
                // ResetAdminUserPassword shares the ResetUserPassword type, so it falls under the
                // same SpaceControlTypeSet entry as the user-level reset.
                case ResetAdminUserPassword:
                    return UserControlType.ResetUserPassword;
                default:
                    break;
            }

            // A null command passes the switch through its default branch and then makes
            // TryGetValue throw ArgumentNullException.
            if (!UserLoginCommandDictionary.TryGetValue(spaceCommand, out var type))
            {
                // Commands found neither in the switch nor in the dictionary, such as GetInfo or
                // GetFreeSpace, report None. Some dictionary keys, such as JoinByPcToken, also map
                // to None, so None alone does not show whether IsVerifySpaceCommand is true.
                return UserControlType.None;
            }
            return type;
        }

        /// <summary>
        /// The type argument does not change the result, because the switch has only a default
        /// branch and every type gets the same date-stamped name.
        /// </summary>
        public static string GetShareSpaceDefaultName(ShareSpaceType type)
        {
            var nowJst = UtilityTime.GetJstNow();

            switch (type)
            {
                default:
                    // The '/' in a custom date format stands for the current culture's date
                    // separator, so the printed separator can differ between cultures. The text
                    // after the date is a fixed Japanese suffix.
                    return $"{nowJst:yyyy/MM/dd} 取得の共有スペース";
            }
        }

        /// <summary>
        /// スペースへのログイン認証が必要なコマンドの辞書。
        /// スペースコントロールをチェックするプログラムを記述する際は、
        /// それへのUserControlTypeの追加も忘れないこと。
        /// </summary>
        private static readonly Dictionary<string, UserControlType> UserLoginCommandDictionary = new Dictionary<string, UserControlType>
        {
            { RenameSpace, UserControlType.RenameSpace },
            { JoinByPcToken, UserControlType.None },
            { JoinByTerminalId, UserControlType.None },
            { RegisterDb, UserControlType.RegisterDb },
            { DeleteDb, UserControlType.DeleteDb },
            { RenameDb, UserControlType.RenameDb },
            { ReleaseTerminal, UserControlType.None },
            { GetDbHistory, UserControlType.None },
            { GetDetailHistoryInfo, UserControlType.None },
            { RestoreDb, UserControlType.RestoreDb },
            { RestoreTrashDb, UserControlType.RestoreTrashDb },
            { DisableUserControl, UserControlType.DisableUserControl },
            { GetUserControlHistory, UserControlType.None },
            { GetUsersInfo, UserControlType.None },
            { AddUser, UserControlType.AddUser },
            { UpdateUser, UserControlType.UpdateUser },
            { DeleteUser, UserControlType.DeleteUser },
            { ChangeUserPassword, UserControlType.None },
            { ResetUserPassword, UserControlType.ResetUserPassword },
            { GetPermissions, UserControlType.None },
            { UpdatePermissions, UserControlType.UpdatePermissions },
            { GetAdminUserEmail, UserControlType.None },
            { UpdateAdminUserEmail, UserControlType.UpdateAdminUserEmail },
        };

        /// <summary>
        /// スペースコントロールにIDとパスワードが必須であることを示す辞書。
        /// </summary>
        public static readonly HashSet<UserControlType> SpaceControlTypeSet = new HashSet<UserControlType>
        {
            UserControlType.RenameSpace,
            UserControlType.EnableUserControl,
            UserControlType.DisableUserControl,
            UserControlType.AddUser,
            UserControlType.UpdateUser,
            UserControlType.DeleteUser,
            UserControlType.ResetUserPassword,
            UserControlType.UpdatePermissions,
            UserControlType.UpdateAdminUserEmail,
        };
    }

    /// <summary>
    /// 共有スペースの取得要求
    /// </summary>
    public class ShareSpaceRequest : WebApiRequest
    {
        /// <summary>
        /// ユーザー認証情報
        /// </summary>
        public WebCredentials Credentials { get; set; }

        /// <summary>
        /// 名前情報として使用する。
        /// </summary>
        public string TargetName { get; set; }

        /// <summary>
        /// 対象のスペースID
        /// </summary>
        public long TargetSpace { get; set; }

        /// <summary>
        /// 対象のデータベースID。
        /// </summary>
        public long TargetDb { get; set; }

        /// <summary>
        /// 対象の端末ID。
        /// </summary>
        public long TargetTerminal { get; set; }

        /// <summary>
        /// データベース情報。
        /// </summary>
        public DbInfoContent DbInfo { get; set; }

        /// <summary>
        /// 対象のバックアップ世代数。数が大きいものほど新しい。
        /// </summary>
        public DbAgesContent TargetAges { get; set; }

        /// <summary>
        /// 検証用トークン。（承認結果の一時的な約束手形）
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// ユーザーログイン情報の配列。ログイン情報の対象は業者名で絞り込まれる。
        /// 業者名で絞り込まれない限り共有スペースを大量取得しかねないため、業者名によって絞り込まれない限りエラーとする。
        /// </summary>
        public UserLoginContent[] UserLogins { get; set; }

        /// <summary>
        /// コントロール対象のユーザー情報。
        /// </summary>
        public SpaceUser User { get; set; }

        /// <summary>
        /// 変更元のユーザー情報。ChangeUserPasswordで利用。
        /// </summary>
        public SpaceUser OrgUser { get; set; }

        /// <summary>
        /// 新しいパスワード。
        /// </summary>
        public string NewPass { get; set; }

        /// <summary>
        /// 権限情報。
        /// </summary>
        public PermissionsContent Permissions { get; set; }

        /// <summary>
        /// 認証リクエスト。
        /// </summary>
        public WebApiVerification.Request Verification { get; set; }

        /// <summary>
        /// ユーザー管理者のEメールアドレス。
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// False when Verification is null, because the lifted comparison of a null type with
        /// RequestCode is false. ShouldSendCode and ShouldVerifyCode compare one value with two
        /// different types, so they are never both true.
        /// </summary>
        public bool ShouldSendCode => Verification?.Type == WebApiVerification.RequestType.RequestCode;

        public bool ShouldVerifyCode => Verification?.Type == WebApiVerification.RequestType.VerifyCode;

        /// <summary>
        /// 送信端末IDを取得する。無効な場合は WebApiCommon.License.TerminalId.Empty が返る。
        /// </summary>
        /// <returns></returns>
        public WebApiCommon.License.TerminalId GeTerminalId()
        {
            // A missing Credentials object is folded into TerminalId.Empty, and so is a null
            // result from GetTerminalId.
            return Credentials?.GetTerminalId() ?? WebApiCommon.License.TerminalId.Empty;
        }

        /// <summary>
        /// 対象スペースIDを取得する。無効な場合は WebApiCommon.ShareSpace.SpaceId.Empty が返る。
        /// </summary>
        /// <returns></returns>
        public SpaceId GetTargetSpaceId()
        {
            return SpaceId.Get(TargetSpace);
        }

        /// <summary>
        /// 対象端末IDを取得する。無効な場合は WebApiCommon.License.TerminalId.Empty が返る。
        /// </summary>
        /// <returns></returns>
        public WebApiCommon.License.TerminalId GetTargetTerminalId()
        {
            return WebApiCommon.License.TerminalId.Get(TargetTerminal);
        }

        /// <summary>
        /// Returns the first entry whose Space equals spaceId.Value, so a later duplicate for the
        /// same space is ignored. Returns null when UserLogins is null or no entry matches.
        /// </summary>
        public UserLoginContent FindUserLoginContent(SpaceId spaceId)
        {
            return UserLogins?.FirstOrDefault(c =>
            {
                return c.Space == spaceId.Value;
            });
        }
    }

    public class UserLoginContent
    {
        /// <summary>
        /// Compared with SpaceId.Value in FindUserLoginContent, so it holds the raw numeric space
        /// ID.
        /// </summary>
        public long Space { get; set; }

        public string Id { get; set; }

        public string Pass { get; set; }

        /// <summary>
        /// パスワードが無効な状態で新規作成する。
        /// </summary>
        /// <param name="spaceId"></param>
        /// <returns></returns>
        public static UserLoginContent CreateEmpty(SpaceId spaceId)
        {
            // Id and Pass are empty strings rather than null, so code that reads them always gets
            // a string back.
            return new UserLoginContent
            {
                Space = spaceId.Value,
                Id = "",
                Pass = "",
            };
        }

        /// <summary>
        /// Uses the same SpaceId.Get conversion as the request and response classes.
        /// </summary>
        public SpaceId GetSpaceId()
        {
            return SpaceId.Get(Space);
        }
    }

    /// <summary>
    /// 共有スペースの応答。
    /// ログ出力の際に情報を間引くために使用する。
    /// </summary>
    public class ShareSpaceResponseLog : WebApiResponse
    {
        /// <summary>
        /// サーバー処理に要した時間。単位はTicks。
        /// </summary>
        public long ReTicks { get; set; }

        /// <summary>
        /// エラーの詳しい場合に設定する。
        /// </summary>
        public string ErrorDetail { get; set; }

        /// <summary>
        /// ジョインした結果の場合に設定される。
        /// </summary>
        public TokenInfo Token { get; set; }

        /// <summary>
        /// 失敗した場合に最初の１つを返す。
        /// </summary>
        public long TargetSpace { get; set; }

        /// <summary>
        /// DBの登録で指定された値がそのまま返る。作業ファイルの保存先を指定する際などに使う。
        /// </summary>
        public long TargetDb { get; set; }

        /// <summary>
        /// 端末の指定が不正な場合に最初の１つを返す。
        /// </summary>
        public long TargetTerminal { get; set; }

        /// <summary>
        /// 更新を確認する
        /// </summary>
        public long TargetUtcTicks { get; set; }

        /// <summary>
        /// 変更前の名前
        /// </summary>
        public string OldName { get; set; }

        /// <summary>
        /// 続けてアップロードしてほしいファイル情報
        /// </summary>
        public WorkFile WorkFile { get; set; }

        /// <summary>
        /// ユーザーログインの結果。
        /// </summary>
        public UserLoginResult UserLoginResult { get; set; }

        /// <summary>
        /// 認証の状態
        /// </summary>
        public WebApiVerification.Response Verification { get; set; }

        /// <summary>
        /// ユーザー管理者のEメールアドレス。
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Option is one of the members that survive into the log copy, unlike the history, user
        /// and permission members the log class leaves out.
        /// </summary>
        public DbResponseOption Option { get; set; }

        /// <summary>
        /// Builds the log copy by serializing the response and deserializing the text as
        /// ShareSpaceResponseLog. Members this class does not declare, such as HistoryDetail,
        /// Result, Users, UserHistory and Permissions, have no property to land on. Returns null
        /// for a null response.
        /// </summary>
        public static ShareSpaceResponseLog GetInstance(ShareSpaceResponse response)
        {
            if (response == null) return null;

            ShareSpaceResponseLog logResponse;
            // DbHistory is detached before serializing so the history pack never enters the JSON.
            // The finally block puts it back even if serialization or deserialization throws, so
            // the caller's response keeps its history.
            var history = response.DbHistory;
            response.DbHistory = null;
            try
            {
                // 浅いコピー
                logResponse = UtilitiesLib.Basic.JsonUtility.Deserialize<ShareSpaceResponseLog>(
                    UtilitiesLib.Basic.JsonUtility.Serialize(response));
            }
            finally
            {
                response.DbHistory = history;
            }

            // ユーザー権限情報はログに表示しない。
            if (logResponse?.UserLoginResult?.Permissions != null)
            {
                // Assigned on the copy built by deserialization, not on the response passed in.
                logResponse.UserLoginResult.Permissions = null;
            }

            return logResponse;
        }
    }

    /// <summary>
    /// 共有スペースの応答。
    /// 読み込み用としては、Option情報は受信してはならない。
    /// </summary>
    public class ShareSpaceResponse : WebApiResponse
    {
        /// <summary>
        /// サーバー処理に要した時間。単位はTicks。
        /// </summary>
        public long ReTicks { get; set; }

        /// <summary>
        /// エラーの詳しい場合に設定する。
        /// </summary>
        public string ErrorDetail { get; set; }

        /// <summary>
        /// ジョインした結果の場合に設定される。
        /// </summary>
        public TokenInfo Token { get; set; }

        /// <summary>
        /// 失敗した場合に最初の１つを返す。
        /// </summary>
        public long TargetSpace { get; set; }

        /// <summary>
        /// DBの登録で指定された値がそのまま返る。作業ファイルの保存先を指定する際などに使う。
        /// </summary>
        public long TargetDb { get; set; }

        /// <summary>
        /// 端末の指定が不正な場合に最初の１つを返す。
        /// </summary>
        public long TargetTerminal { get; set; }

        /// <summary>
        /// 更新を確認する
        /// </summary>
        public long TargetUtcTicks { get; set; }

        /// <summary>
        /// 変更前の名前
        /// </summary>
        public string OldName { get; set; }

        /// <summary>
        /// 続けてアップロードしてほしいファイル情報
        /// </summary>
        public WorkFile WorkFile { get; set; }

        /// <summary>
        /// デバイスへの応答
        /// </summary>
        public DbHistoryPack DbHistory { get; set; }

        /// <summary>
        /// デバイスへの応答
        /// </summary>
        public DbHistoryDetail HistoryDetail { get; set; }

        public ShareSpaceResult Result { get; set; }

        public UserLoginResult UserLoginResult { get; set; }

        public UserControlHistoryInfo UserHistory { get; set; }

        public UsersInfo Users { get; set; }

        public PermissionsContent Permissions { get; set; }

        /// <summary>
        /// 認証の状態
        /// </summary>
        public WebApiVerification.Response Verification { get; set; }

        /// <summary>
        /// ユーザー管理者のEメールアドレス。
        /// </summary>
        public string Email { get; set; }

        public DbResponseOption Option { get; set; }

        /// <summary>
        /// The user-facing text goes into the base Error member, and the detail goes into
        /// ErrorDetail, which ShareSpaceResponseLog also carries into logs.
        /// </summary>
        public void SetError(string userMessage, string detail)
        {
            Error = userMessage;
            ErrorDetail = detail;
        }

        /// <summary>
        /// Same conversion as ShareSpaceRequest.GetTargetSpaceId, applied to the TargetSpace
        /// returned in the response.
        /// </summary>
        public SpaceId GetTargetSpaceId()
        {
            return SpaceId.Get(TargetSpace);
        }

        public WebApiCommon.License.TerminalId GetTargetTerminalId()
        {
            return WebApiCommon.License.TerminalId.Get(TargetTerminal);
        }

        /// <summary>
        /// 共有スペースが有ること
        /// </summary>
        /// <returns></returns>
        public bool HasShareSpace()
        {
            // False when Result is null, when ShareSpaces is null, or when the array is empty;
            // true for one or more entries.
            var spaces = Result?.ShareSpaces;
            if (spaces == null) return false;

            return 0 < spaces.Length;
        }
    }

    public class ShareSpaceResult
    {
        /// <summary>
        /// 要求する側（送信側）の端末名。ユーザー制御が有効になっている場合は、空文字になる。
        /// </summary>
        public string RequesterTerminalName { get; set; }

        /// <summary>
        /// 内包する共有スペースの性質
        /// </summary>
        public ShareSpaceProperty[] ShareSpaces { get; set; }
        public TerminalProperty[] ProTerminals { get; set; }

        /// <summary>
        /// サーバー運用規約などにより定められたスペースの状態。
        /// </summary>
        public ExpiredInfo ExpiredInfo { get; set; }
    }

    /// <summary>
    /// ジョインした際に返されるトークン
    /// </summary>
    public class TokenInfo : ITokenResult
    {
        public string Token { get; set; }
        public long UtcTicks { get; set; }
        public int LimitHours { get; set; }
    }

    /// <summary>
    /// 作業ファイル情報。
    /// </summary>
    public class WorkFile
    {
        /// <summary>
        /// ファイル名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// サーバーから送信されたファイルの参照先
        /// </summary>
        public string Uri { get; set; }
    }
}
