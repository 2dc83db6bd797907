/*
 * Holds what a share space reports about itself, its databases, terminals and users, together with
 * SpaceId, a value type wrapping a raw long id. The records keep the raw number and turn it into a
 * typed id through GetSpaceId or GetTerminalId. FindShareSpaceProperty goes the other way,
 * comparing SpaceId.Value against each record's Space. Zero means no space throughout: Get, Parse
 * and ParseHexString map zero and unreadable input to Empty, and equality compares Value alone.
 */
using System.Linq;
using WebApiCommon.ShareSpace.Permissions;

namespace WebApiCommon.ShareSpace
{
    public class ShareSpaceProperty // 共有スペース情報 (ApiSqlService 共有スペース指定 呼出)
    {
        public long Space { get; set; } // s.{Id}

        public ShareSpaceType SpaceType { get; set; } // スペース種類

        public string Name { get; set; } // スペース名

        public bool UseUserControl { get; set; } // ユーザー管理機能利用

        public UserLoginCheckResult LoginResult { get; set; }

        public int SpaceDbsMax { get; set; } // 共有スペース データベース最大数

        public int SpaceRecordsMax { get; set; } // 共有スペース 総レコード最大数

        public int SpaceTerminalsMax { get; set; } // 共有スペース 共有端末最大数

        public int SpaceAccessTimeLimitHours { get; set; } // 共有スペース アクセス可能時間 (時間)

        public int SpaceAccessTimeHours { get; set; } // 共有スペース アクセス済み時間 (時間)

        public DbProperty[] Dbs { get; set; }
        public DbProperty[] TrashDbs { get; set; }

        public TerminalProperty[] Terminals { get; set; }

        public UserControl.UserInfoResult[] AliveUsers { get; set; }

        public UserControl.UserInfoResult[] DeletedUsers { get; set; }

        /// <summary>
        /// A zero Space yields SpaceId.Empty. That compares equal to any other zero-valued SpaceId,
        /// because equality looks only at Value.
        /// </summary>
        public SpaceId GetSpaceId() => SpaceId.Get( Space );

        public class UserLoginCheckResult
        {
            public bool IsOk { get; set; }
            public UserControl.UserInfoResult UserInfo { get; set; }
            public Permissions.UserPermissions UserPermissions { get; set; }
        }
    }

    public static class ShareSpacePropertyExtensions
    {
        /// <summary>
        /// Returns null for a null array or an empty id, and also when nothing matches. When
        /// several records share the id, FirstOrDefault returns the earliest one in array order.
        /// </summary>
        public static ShareSpaceProperty FindShareSpaceProperty( this ShareSpaceProperty[] shareSpaces, SpaceId spaceId )
        {
            if( shareSpaces == null || spaceId.IsEmpty )
            {
                return null;
            }
            var id = spaceId.Value;
            return shareSpaces.FirstOrDefault( s => s.Space == id );
        }
    }

    public class DbProperty
    {
        public long Db { get; set; }

        public string Name { get; set; }

        public int RecordCount { get; set; }

        /// <summary>
        /// Zero marks an ordinary database. A positive value is a UTC tick count up to which the
        /// database counts as trash. A negative value satisfies neither IsNormalDb nor IsTrashDb.
        /// </summary>
        public long TrashLimitUtcTicks { get; set; }

        public System.DateTime? GetTrashLimitLocalTime()
        {
            if( TrashLimitUtcTicks <= 0 )
            {
                return null;
            }
            // The ticks are read as UTC and then shifted to the machine's local zone, so one
            // stored value displays differently on hosts in different zones.
            return new System.DateTime( TrashLimitUtcTicks, System.DateTimeKind.Utc ).ToLocalTime();
        }

        public bool IsNormalDb() => TrashLimitUtcTicks == 0;

        public bool IsTrashDb( System.DateTime utcNow )
        {
            if( TrashLimitUtcTicks <= 0 )
            {
                return false;
            }
            // The comparison uses raw ticks and ignores utcNow.Kind, so the caller must pass a UTC
            // time. With a limit of 1000 ticks, a now of 1000 is still trash and 1001 is not.
            return utcNow.Ticks <= TrashLimitUtcTicks;
        }
    }

    public class TerminalProperty
    {
        public long Terminal { get; set; }

        public string Name { get; set; }

        public License.TerminalId GetTerminalId() => License.TerminalId.Get( Terminal );
    }

    public class ExpiredInfo // 期限切れ (ApiSqlService 期限切れ空間(s.{Id})取得 呼出結果)
    {
        public int RevivalDays { get; set; } // 復元可能日数

        public ExpiredSpaceProperty[] Spaces { get; set; } // 期限切れ共有スペース
    }

    public class ExpiredSpaceProperty // 期限切れ共有スペース
    {
        public long Space { get; set; } // s.{Id}

        public ShareSpaceType SpaceType { get; set; } // スペース種類

        public string Name { get; set; } // スペース名

        public int Limit { get; set; } // 残期間

        public SpaceId GetSpaceId() => SpaceId.Get( Space );
    }

    public struct SpaceId : System.IEquatable< SpaceId >
    {
        /// <summary>
        /// Default struct value with Value 0, which IsEmpty reads as no space.
        /// </summary>
        public static readonly SpaceId Empty = new SpaceId();

        //---------------------------------------

        private const string CannotAccessMsg = "アクセス不可。SpaceId をシリアライズしようとした疑いあり。";

        public long Value { get; }

        /// <summary>
        /// Being internal, the constructor cannot be called from other assemblies; they must build
        /// ids through Get or one of the parsers.
        /// </summary>
        internal SpaceId( long id )
        {
            Value = id;
        }

        public static SpaceId Get( long id )
        {
            if( id == 0 )
            {
                return Empty;
            }
            return new SpaceId( id );
        }

        public bool IsEmpty
        {
            get => Value == 0;
        }

        //----------------------------------------------------------------------

        public static bool operator ==( SpaceId a, SpaceId b )
        {
            return a.Value == b.Value;
        }

        public static bool operator !=( SpaceId a, SpaceId b )
        {
            return a.Value != b.Value;
        }

        public bool Equals( SpaceId other )
        {
            return this.Value == other.Value;
        }

        public override bool Equals( object obj )
        {
            if( obj is null )
            {
                return false;
            }
            // Requires the exact runtime type, so a boxed long or SpaceUserId holding the same
            // number never equals a SpaceId.
            if( obj.GetType() != GetType() )
            {
                return false;
            }
            return Equals( (SpaceId)obj );
        }

        public override int GetHashCode()
        {
            // The cast keeps only the low 32 bits, so ids that differ only above bit 31 share a
            // hash code; Equals still tells them apart.
            return (int)Value;
        }

        public string GetHexString()
        {
            // Lowercase hex with no prefix, for example 255 becomes "ff"; ParseHexString reads
            // this form back.
            return Value.ToString( "x" );
        }

        public static SpaceId ParseHexString( string str )
        {
            try
            {
                // Any conversion exception, from non-hex characters or more than 64 bits, becomes
                // Empty instead of propagating. "ff" gives 255, "ffffffffffffffff" gives -1
                // through two's complement, and "0" gives Empty.
                return Get( System.Convert.ToInt64( str, 16 ) );
            }
            catch( System.Exception )
            {
                return Empty;
            }
        }

        public override string ToString()
        {
            return "s." + Value.ToString();
        }

        public static SpaceId Parse( string idStr, bool verify = true )
        {
            // Only the exact lowercase prefix "s." is accepted. "s.42" yields 42, while "S.42",
            // "42" or null yield Empty.
            if( idStr != null &&
                idStr.Length >= 2 && idStr[ 0 ] == 's' && idStr[ 1 ] == '.' )
            {
                // A failed TryParse leaves id at 0, so "s.", "s.abc" or a number beyond the long
                // range all come back as Empty.
                long.TryParse( idStr.Substring( 2 ), out var id );
                return Get( id );
            }
            return Empty;
        }

        public bool CannotAccess
        {
            // Every read or write throws InvalidOperationException, so any serializer that walks
            // public properties fails on this struct instead of writing it out.
            get => throw new System.InvalidOperationException( CannotAccessMsg );
            set => throw new System.InvalidOperationException( CannotAccessMsg );
        }
    }
}
