/*
 * Wraps a long lock number as an immutable value whose equality, hashing and text all come from
 * that number alone. Get builds single values or maps an array, and GetNumberString shows the
 * number relative to a lock manager's base.
 */
using System.Linq;
using DataStructure.Util;

namespace DataStructure.EditLock
{
  public struct EditLockNo
    : System.IEquatable<EditLockNo>, IImmutable
  {
    /// <summary>
    /// This is the default struct, so Number is 0 and IsEmpty is true.
    /// </summary>
    public static readonly EditLockNo Empty = new EditLockNo();

    #region プロパティ
    public long Number
    {
      get;
    }
    #endregion

    #region コンストラクタ
    internal EditLockNo(long num)
    {
      Number = num;
    }
    #endregion

    #region コンストラクタに相当する処理
    public static EditLockNo Get(long num)
    {
      return new EditLockNo(num);
    }

    public static EditLockNo[] Get(long[] contents)
    {
      if (contents == null) return new EditLockNo[0];
      // A null array yields an empty array rather than throwing.
      return contents.Select(Get).ToArray();
    }
    #endregion

    #region 演算子
    public static bool operator ==(EditLockNo a, EditLockNo b)
    {
      return a.Number == b.Number;
    }
    public static bool operator !=(EditLockNo a, EditLockNo b)
    {
      return (a.Number != b.Number);
    }
    #endregion

    #region オブジェクトの業務メソッド
    /// <summary>
    /// 空の値か調べます。
    /// </summary>
    public bool IsEmpty => Number == 0;

    /// <summary>
    /// Negative numbers count as neither empty nor valid.
    /// </summary>
    public bool IsValid => Number > 0;
    #endregion

    #region デフォルトメソッドのオーバーライド
    public bool Equals(EditLockNo other)
    {
      return Number == other.Number;
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (obj.GetType() != GetType()) return false;
      return Equals((EditLockNo)obj);
    }

    public override int GetHashCode()
    {
      return (int)Number;
    }

    public override string ToString()
    {
      return $"{Number}";
    }
    #endregion

    public string GetNumberString(ILockManager lockManager)
    {
      // With BaseLockNo 100, Number 105 prints "+5", Number 100 prints "+0" and Number 95 prints
      // "95".
      var relative = Number - lockManager.BaseLockNo;
      if (relative < 0) return Number.ToString();
      return $"+{relative}";
    }
  }
}
