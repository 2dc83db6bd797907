/*
 * Typed id for a permissions group. 0 is Empty, 1 is the group a space starts with, and 21 is the
 * lowest id for groups users create. Value is read-only and the constructor is internal, so
 * outside callers build ids through Get, Parse or ParseHexString. The id has a "pg."-prefixed
 * decimal form and a bare hex form, and both parsers fall back to Empty on bad input. CannotAccess
 * throws on any get or set, so a serializer that reads or writes public properties fails on this
 * type.
 */
using System;

namespace WebApiCommon.ShareSpace.Permissions
{
    /// <summary>
    /// 権限グループのID。
    /// </summary>
    public struct PermissionsGroupId : IEquatable<PermissionsGroupId>
    {
        /// <summary>
        /// 空のID。
        /// </summary>
        public static readonly PermissionsGroupId Empty = new PermissionsGroupId();

        /// <summary>
        /// スペースを作った時点の規定グループ。
        /// </summary>
        public static readonly PermissionsGroupId Default = new PermissionsGroupId(1);

        /// <summary>
        /// ユーザが自由に作成できるグループの最小値。
        /// </summary>
        public static readonly PermissionsGroupId NormalMin = new PermissionsGroupId(21);

        /// <summary>
        /// CannotAccess にアクセスされたときの例外メッセージ。
        /// </summary>
        private const string CannotAccessMsg = "アクセス不可。PermissionsGroupId をシリアライズしようとした疑いあり。";

        /// <summary>
        /// 数値ID。
        /// </summary>
        public int Value { get; }

        /// <summary>
        /// ID値からインスタンスを作る。
        /// </summary>
        /// <param name="id"></param>
        internal PermissionsGroupId(int id)
        {
            Value = id;
        }

        /// <summary>
        /// ID値から新規IDを作る。
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static PermissionsGroupId Get(int id)
        {
            // Maps 0 to the shared Empty value; any other int, negatives included, becomes an id
            // as it is.
            if (id == 0)
            {
                return Empty;
            }

            return new PermissionsGroupId(id);
        }

        public bool IsEmpty => Value == 0;

        public static bool operator ==(PermissionsGroupId a, PermissionsGroupId b) => a.Value == b.Value;
        public static bool operator !=(PermissionsGroupId a, PermissionsGroupId b) => a.Value != b.Value;
        public bool Equals(PermissionsGroupId other) => Value == other.Value;

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(obj.GetType(), GetType()))
            {
                return Equals((PermissionsGroupId)obj);
            }
            return false;
        }

        public override int GetHashCode() => Value;

        /// <summary>
        /// 外部にコンパクトなIDを知らせるときの、16進文字列表記を返す。
        /// </summary>
        /// <returns></returns>
        public string GetHexString() => Value.ToString("x");

        /// <summary>
        /// 16進文字列表記から、新規IDを得る。
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static PermissionsGroupId ParseHexString(string str)
        {
            try
            {
                // Accepts GetHexString's output: "15" gives 21 (NormalMin), and a negative id
                // round-trips too, as -1 prints "ffffffff" and parses back to -1. Bad or oversized
                // text throws and becomes Empty.
                return Get(Convert.ToInt32(str, 16));
            }
            catch (Exception)
            {
                return Empty;
            }
        }

        /// <summary>
        /// Id の文字列表現。
        /// </summary>
        /// <returns></returns>
        public override string ToString() => "pg." + Value;

        /// <summary>
        /// Id の文字列表現から、元のオブジェクトを返す。
        /// </summary>
        /// <param name="idStr"></param>
        /// <param name="verify"></param>
        /// <returns></returns>
        public static PermissionsGroupId Parse(string idStr, bool verify = true)
        {
            if (idStr == null)
            {
                return Empty;
            }
            if (idStr.Length < "pg.".Length)
            {
                return Empty;
            }
            if (!idStr.StartsWith("pg."))
            {
                return Empty;
            }
            // Unlike the other id types, ToString writes 0 as "pg.0", which comes back here as
            // Empty. A tail that fails TryParse also leaves 0, so "pg.x" gives Empty, while
            // "pg.21" gives NormalMin.
            int.TryParse(idStr.Substring("pg.".Length), out int id);
            return Get(id);
        }

        /// <summary>
        /// アクセスすると常に例外を発生。
        /// </summary>
        public bool CannotAccess
        {
            // Both accessors throw, so any read or write of this property fails with
            // CannotAccessMsg.
            set => throw new InvalidOperationException(CannotAccessMsg);
            get => throw new InvalidOperationException(CannotAccessMsg);
        }
    }
}
