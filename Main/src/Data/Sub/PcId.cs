/*
 * Identifies a PC by a hex code whose first 16 characters encode a DateTime tick count. Create
 * builds that code from the current time or from given ticks, and IsValid checks a candidate
 * string. ToString decodes the ticks and up to two optional 8-character segments for display.
 * Equality, the operators and hashing all compare Code only, and PcIdContent pairs a code with a
 * verification value.
 */
using System;
using System.Linq;
using System.Globalization;
using UtilitiesLib.Basic;
using UtilitiesLib.Log;

namespace Main.Data.Sub
{
	/// <summary>
	/// PC識別子
	/// </summary>
	public class PcId : IEquatable<PcId>
	{
		static readonly Logger Log = Logger.Get("PcId");

		/// <summary>16桁16進文字列</summary>
		public string Code { get; private set; }
		public PcId(string code)
		{
			Code = code;
		}

		/// <summary>タイムスタンプに基づいて作成</summary>
		/// <returns>PC識別子</returns>
		public static PcId Create()
		{
			return Create(DateTime.Now.Ticks);
		}
		/// <summary>タイムスタンプに基づいて作成</summary>
		/// <param name="ticks">タイムスタンプ</param>
		/// <returns>PC識別子</returns>
		public static PcId Create(long ticks)
		{
			// The x16 format pads to 16 lowercase hex digits, e.g. 255 gives "00000000000000ff",
			// which matches what IsValid expects.
			string code = string.Format("{0:x16}", ticks);
			return new PcId(code);
		}

		public override string ToString()
		{
			long ticks;
			// Code must have at least 16 characters or Substring throws; if the parse fails, ticks
			// is left at 0 and the date shows as DateTime.MinValue.
			long.TryParse(Code.Substring(0, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ticks);
			// Characters 16 to 23 and 24 to 31 fill A and B only when the code is long enough for
			// them; otherwise they are empty.
			string a = Code.Length >= 24 ? Code.Substring(16, 8) : "";
			string b = Code.Length >= 32 ? Code.Substring(24, 8) : "";
			return new {
				DateTime = new DateTime(ticks),
				A = a,
				B = b,
			}.ToString();
		}

		/// <summary>
		/// Only exactly 16 lowercase hex digits pass, so uppercase digits and longer codes that
		/// ToString could split are rejected.
		/// </summary>
		public static bool IsValid(string code)
		{
			if(code == null || code.Length != 16)
			{
				return false;
			}
			// 16進文字以外を含む場合はエラー
			if(!code.All(c => '0' <= c && c <= '9' || 'a' <= c && c <= 'f'))
			{
				return false;
			}
			// タイムスタンプが正常かを判定するために手前の16桁から作成
			long ticks;
			// HexNumber reads a leading digit 8 to f as a negative two's-complement value, e.g.
			// "ffffffffffffffff" gives -1, which the range check below rejects.
			if(!long.TryParse(code.Substring(0, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ticks))
			{
				return false;
			}
			if(!(DateTime.MinValue.Ticks <= ticks && ticks <= DateTime.MaxValue.Ticks))
			{
				// 正常値の範囲外のタイムスタンプ
				return false;
			}
			return true;
		}

		/// <summary>
		/// Both operands must be non-null, since the operator reads Code from each.
		/// </summary>
		public static bool operator==(PcId a, PcId b) { return a.Code == b.Code; }
		public static bool operator!=(PcId a, PcId b) { return a.Code != b.Code; }
		public bool Equals(PcId other) { return Code == other.Code; }
		public override bool Equals(object obj)
		{
			if(obj == null)
			{
				return false;
			}
			// Requiring the exact runtime type keeps an instance of a subclass from ever equalling
			// a PcId.
			if(obj.GetType() != GetType())
			{
				return false;
			}
			return Equals((PcId)obj);
		}
		public override int GetHashCode()
		{
			return Code.GetHashCode();
		}
	}
	/// <summary>
	/// PC識別子のコンテンツ
	/// </summary>
	public class PcIdContent
	{
		/// <summary>値</summary>
		public string Code { get; set; }
		/// <summary>検証用の値</summary>
		public long Vc { get; set; }
	}
}
