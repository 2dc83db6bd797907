/*
 * Models space users, their typed SpaceUserId, the payloads of login and user-list calls, and
 * resolution of permission group ids. SpaceUser checks its own fields through Check, which runs
 * the id, login id, password and memo rules in a fixed order and returns the first error message,
 * or null when all pass. UserInfoResult is a reduced copy of a SpaceUser that the login and space
 * results carry. GroupIdFinder maps a group that may be deleted to a live one by following parent
 * links through the deleted-group table.
 */
using System.Linq;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.Permissions;

namespace WebApiCommon.ShareSpace.UserControl
{
    public class SpaceUser // スペースユーザー (ApiSqlService スペースユーザー一覧取得、スペースユーザー登録・更新 呼出結果)
    {
        /// <summary>
        /// Limits count UTF-16 chars as string.Length reports them and are enforced by Check and
        /// the static validators.
        /// </summary>
        public const int LoginIdMaxChars = 50;
        public const int InitPassChars = 6;
        public const int PassMaxChars = 32;
        public const int MemoMaxChars = 200;

        public int User { get; set; } // u.{Id}

        public string LoginId { get; set; } // ログインID

        public string LoginPass { get; set; } // ログインパスワード

        public bool IsInitialPass { get; set; } // 初期パスワード設定中

        public string Name { get; set; } // 表示名

        public string Memo { get; set; } // メモ

        public bool IsDeleted { get; set; } // 削除済み

        /// <summary>
        /// Starts at the Default group's value. GetGroupId still maps any zero or negative number
        /// to Default.
        /// </summary>
        public int PermissionsGroup { get; set; } = PermissionsGroupId.Default.Value; // アクセス権グループ

        //------------------------------------------------------------------------------

        public UserInfoResult GetUserInfoResult() => UserInfoResult.Get( this );

        /// <summary>
        /// Uses the constructor rather than Get; for a User of 0 the result still equals
        /// SpaceUserId.Empty.
        /// </summary>
        public SpaceUserId GetUserId() => new SpaceUserId( User );

        public PermissionsGroupId GetGroupId()
        {
            // Example: -1 or 0 yields PermissionsGroupId.Default, and 5 yields
            // PermissionsGroupId.Get(5).
            if( PermissionsGroup <= 0 )
            {
                return PermissionsGroupId.Default;
            }
            return PermissionsGroupId.Get( PermissionsGroup );
        }

        public string GetDisplayName()
        {
            // A null or empty Name falls back to LoginId, which itself may be null.
            return string.IsNullOrEmpty( Name ) ? LoginId : Name;
        }

        public bool CheckPassword( string pass )
        {
            return string.IsNullOrEmpty( LoginPass ) || LoginPass == pass;
        }

        public static string ValidatePassword( string pass )
        {
            if( string.IsNullOrEmpty( pass ) )
            {
                // Null or empty passes here; only a supplied password is checked for length and
                // characters.
                return null;
            }

            if( pass.Length > PassMaxChars )
            {
                return $"パスワードは{PassMaxChars}文字以内にして下さい。";
            }

            // The allowed range is '!' (0x21) through '~' (0x7E), so spaces, control characters
            // and all non-ASCII characters fail. For example, "ab c" is rejected because of its
            // space.
            if( pass.Any( c => c < '!' || '~' < c ) )
            {
                return "パスワードは半角の英数字・記号のみにして下さい。";
            }

            return null;
        }

        public static string ValidateLoginId( string loginId )
        {
            // Unlike the password, an empty login id is an error. There is no character
            // restriction, only the length limit.
            if( string.IsNullOrEmpty( loginId ) )
            {
                return "ログインIDを指定して下さい。";
            }

            if( loginId.Length > LoginIdMaxChars )
            {
                return $"ログインIDは{LoginIdMaxChars}文字以内にして下さい。";
            }

            return null;
        }

        /// <summary>
        /// Stops at the first failed rule, so the order decides which message is returned: id
        /// presence, then login id, password, memo, and last the deleted flag for new users.
        /// </summary>
        public string Check( bool isNew )
        {
            if( isNew )
            {
                // New users must come without an id, while updates must carry one; the same field
                // is checked both ways.
                if( !GetUserId().IsEmpty )
                {
                    return "ユーザーIDが指定されています。";
                }
            }
            else
            {
                if( GetUserId().IsEmpty )
                {
                    return "ユーザーIDが指定されていません。";
                }
            }

            {
                var err = ValidateLoginId( LoginId );
                if( err != null )
                {
                    return err;
                }
            }

            {
                var err = ValidatePassword( LoginPass );
                if( err != null )
                {
                    return err;
                }
            }

            // For a null Memo, Memo?.Length is null and null > MemoMaxChars is false, so a missing
            // memo passes.
            if( Memo?.Length > MemoMaxChars )
            {
                return $"メモは{MemoMaxChars}文字以内にして下さい。";
            }

            // Only for new users is the deleted flag an error; an update may carry IsDeleted=true.
            if( isNew && IsDeleted )
            {
                return "削除済みです。(予期せぬエラー)";
            }

            return null; // ok
        }
    }

    public struct SpaceUserId : System.IEquatable< SpaceUserId >
    {
        /// <summary>
        /// Default value with Value 0, the form IsEmpty treats as no user.
        /// </summary>
        public static readonly SpaceUserId Empty = new SpaceUserId();

        public static readonly SpaceUserId SpaceAdmin = new SpaceUserId(100); // Id=1 はデータベース管理権の管理者なので共用しないこと!

        //---------------------------------------

        private const string CannotAccessMsg = "アクセス不可。SpaceUserId をシリアライズしようとした疑いあり。";

        public int Value { get; }

        internal SpaceUserId( int id )
        {
            Value = id;
        }

        /// <summary>
        /// Zero maps to Empty; any other value, negative ones included, becomes an id.
        /// </summary>
        public static SpaceUserId Get( int id )
        {
            if( id == 0 )
            {
                return Empty;
            }
            return new SpaceUserId( id );
        }

        public bool IsEmpty
        {
            get => Value == 0;
        }

        //----------------------------------------------------------------------

        public static bool operator ==( SpaceUserId a, SpaceUserId b )
        {
            return a.Value == b.Value;
        }

        public static bool operator !=( SpaceUserId a, SpaceUserId b )
        {
            return a.Value != b.Value;
        }

        public bool Equals( SpaceUserId other )
        {
            return this.Value == other.Value;
        }

        /// <summary>
        /// The exact-type check keeps a boxed SpaceId or int with the same number from comparing
        /// equal.
        /// </summary>
        public override bool Equals( object obj )
        {
            if( obj is null )
            {
                return false;
            }
            if( obj.GetType() != GetType() )
            {
                return false;
            }
            return Equals( (SpaceUserId)obj );
        }

        public override int GetHashCode()
        {
            // The hash is the id itself, so it matches Equals exactly.
            return Value;
        }

        public string GetHexString()
        {
            return Value.ToString( "x" );
        }

        public static SpaceUserId ParseHexString( string str )
        {
            try
            {
                // Base-16 conversion takes up to eight hex digits, so "ffffffff" becomes -1 and
                // longer input throws and falls to Empty.
                return Get( System.Convert.ToInt32( str, 16 ) );
            }
            catch( System.Exception )
            {
                return Empty;
            }
        }

        //----------------------------------------------------------------------

        public override string ToString()
        {
            return "su." + Value.ToString();
        }

        public static SpaceUserId Parse( string idStr, bool verify = true )
        {
            // Needs the lowercase prefix "su.": "su.12" yields 12, while "s.12" or null yield
            // Empty.
            if( idStr != null &&
                idStr.Length >= "su.".Length && idStr.StartsWith( "su." ) )
            {
                // A failed TryParse leaves id at 0, so "su." or "su.x" come back as Empty.
                int.TryParse( idStr.Substring( "su.".Length ), out var id );
                return Get( id );
            }
            return Empty;
        }

        public bool CannotAccess
        {
            // Any read or write throws, so a serializer that walks properties fails on this struct
            // as it does on SpaceId.
            get => throw new System.InvalidOperationException( CannotAccessMsg );
            set => throw new System.InvalidOperationException( CannotAccessMsg );
        }
    }

    public class UserControlDbInfoContent // ユーザー管理データベース情報コンテンツ (s.{Id}_u.{Id}_dbinfo が保存する JSON データの実像)
    {
        public long UserControlStartDbAge { get; set; } // ユーザー履歴管理開始 DB 年齢
    }

    public class UserControlHistoryInfo // ユーザー履歴管理情報
    {
        public string ContainerUri { get; set; } // ストレージのみ提供 URI (SAS あり、放っておけば7日で無効化)

        public string[] BlobNames { get; set; } // データ CSV ファイルの Blob 名一覧

        public long[] AliveSessions { get; set; } // (参考) v.s.{Id} 仲介サーバーが保持するログイン中の SessionId 一覧

        public UserControlHistoryNameInfo NameInfo { get; set; } // 最小表示情報一式
    }

    public class UserControlHistoryNameInfo // 最小表示情報一式
    {
        /// <summary>
        /// Both arrays may be null when deserialized; nothing here fills them.
        /// </summary>
        public DbNameInfo[] DbNames { get; set; } // データベース最小表示情報 (生存データベースが1件以上あるもののみ含む)

        public UserNameInfo[] UserNames { get; set; } // ユーザー最小表示情報 (生存データベースが1件以上あるもののみ含む)
    }

    public class DbNameInfo // データベース最小表示情報
    {
        public long Db { get; set; }

        public string DisplayName { get; set; }

        public bool IsDeleted { get; set; }
    }

    public class UserNameInfo // ユーザー最小表示情報
    {
        public int User { get; set; }

        public string DisplayName { get; set; } // LoginId か UserName

        public bool IsDeleted { get; set; }

        /// <summary>
        /// Uses Get, so a User of 0 yields Empty.
        /// </summary>
        public SpaceUserId GetUserId() => SpaceUserId.Get( User );
    }

    public class UserInfoResult
    {
        public int User { get; set; }

        public string LoginId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// A null user gives null. Otherwise only User, LoginId and Name are copied, so the
        /// password, memo, group and deletion state are absent from the result.
        /// </summary>
        public static UserInfoResult Get( SpaceUser user )
        {
            if( user == null )
            {
                return null;
            }
            return new UserInfoResult
            {
                User = user.User,
                LoginId = user.LoginId,
                Name = user.Name
            };
        }

        public SpaceUserId GetUserId() => new SpaceUserId( User );

        public string GetDisplayName()
        {
            return string.IsNullOrEmpty( Name ) ? LoginId : Name;
        }
    }

    public class UserLoginResult
    {
        public bool Ok { get; set; }

        public UserLoginErrorType ErrorType { get; set; }

        /// <summary>
        /// Computed from ErrorType on each read: true for every error type except Other.
        /// </summary>
        public bool Continuable => ErrorType != UserLoginErrorType.Other;

        public string ErrorMsg { get; set; }

        public bool DbDeleted { get; set; }

        public bool IsInitialPass { get; set; }

        public UserInfoResult User { get; set; }

        public UserPermissions Permissions { get; set; }

        public UserControlDbInfoContent DbInfo { get; set; }

        public long Space { get; set; }

        public string SpaceName { get; set; }

        public SpaceId GetSpaceId() => SpaceId.Get( Space );
    }

    public class UsersInfo // ユーザー情報 (s.{Id}_u.{Id}_users にアップロードする JSON データ)
    {
        public SpaceUser[] AliveUsers { get; set; }

        public GroupInfo[] AllGroups { get; set; }

        public bool? HasAdminEmail { get; set; }

        /// <summary>
        /// Wraps one user in a one-element AliveUsers array; AllGroups and HasAdminEmail stay null.
        /// </summary>
        public static UsersInfo Get( SpaceUser user )
        {
            var usersInfo = new UsersInfo();
            usersInfo.AliveUsers = new[] { user };
            return usersInfo;
        }
    }

    public class GroupInfo : IGroupRelation // アクセス権グループ情報
    {
        public int Id { get; set; }

        public int ParentId { get; set; }

        public string Name { get; set; }

        public PermissionsGroupId GetGroupId() => PermissionsGroupId.Get( Id );

        public PermissionsGroupId GetParentGroupId() => PermissionsGroupId.Get( ParentId );
    }

    public class GroupIdFinder // アクセス権グループID 解決器
    {
        /// <summary>
        /// Both maps are keyed by group id. Live groups end the lookup, while dead groups only
        /// supply the parent to try next.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary< PermissionsGroupId, IGroupRelation > _aliveDic;
        private readonly System.Collections.Generic.Dictionary< PermissionsGroupId, IGroupRelation > _deadDic;

        public GroupIdFinder( System.Collections.Generic.IEnumerable< IGroupRelation > aliveGroups,
            System.Collections.Generic.IEnumerable< IGroupRelation > deadGroups )
        {
            // ToDictionary throws ArgumentException when two groups share an id. A null collection
            // gives an empty map instead.
            _aliveDic = aliveGroups?.ToDictionary( g => g.GetGroupId() ) ?? new System.Collections.Generic.Dictionary< PermissionsGroupId, IGroupRelation >();
            _deadDic = deadGroups?.ToDictionary( g => g.GetGroupId() ) ?? new System.Collections.Generic.Dictionary< PermissionsGroupId, IGroupRelation >();
        }

        /// <summary>
        /// Example with ids at or above NormalMin: if 12 is dead with parent 11 and 11 is alive,
        /// the result is 11. If 12 is in neither map, the result is Default.
        /// </summary>
        public PermissionsGroupId GetAliveGroupId( PermissionsGroupId groupId )
        {
            while( true )
            {
                if( groupId.Value < PermissionsGroupId.NormalMin.Value ) // 標準グループはそのまま返す (Admins, ParentsOfAll, Default, EveryOne)
                {
                    return groupId;
                }

                // A live group is returned unchanged, even when a dead entry with the same id
                // exists, because this check runs first.
                if( _aliveDic.ContainsKey( groupId ) )
                {
                    return groupId;
                }

                if( !_deadDic.TryGetValue( groupId, out var dead ) )
                {
                    // An id found in neither map has no parent link to follow, so the lookup falls
                    // back to Default.
                    return PermissionsGroupId.Default;
                }

                // Steps to the dead group's parent and loops. A parent below NormalMin ends the
                // walk at that standard group on the next pass.
                groupId = dead.GetParentGroupId();
            }
        }
    }
}
