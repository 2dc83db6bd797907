/*
 * Holds a terminal ID and a license ID that travel together as one hex string. Parse turns the hex
 * back into bytes and deserializes them, and GetCode serializes and hex-encodes the object.
 * IsValid accepts the pair only when both IDs are non-empty and the stored terminal equals the one
 * passed in.
 */
using UtilitiesLib.Basic;
using WebApiCommon.License;
using UtilitiesLib.Log;

namespace Main.Data.Sub
{
	/// <summary>
	/// ライセンスデータ（ローカル保存）
	/// </summary>
	public class LData
	{
		/// <summary>端末ID</summary>
		public TerminalId Terminal { get; set; }
		/// <summary>ライセンスID（ライセンスキー）</summary>
		public LicenseId License { get; set; }

		/// <summary>符号からインスタンスを作成</summary>
		/// <param name="code">符号</param>
		/// <returns>LData</returns>
		public static LData Parse(string code)
		{
			var gdata = StringUtility.ParseHexString(code);
			// When ParseHexString returns null, Parse returns null instead of throwing, so callers
			// must check for a null LData.
			if(gdata == null) return null;
			return JsonUtility.NetDeserialize<LData>(gdata, false);
		}
		/// <summary>符号を取得</summary>
		/// <returns>符号(16進文字列)</returns>
		public string GetCode()
		{
			// Both this call and Parse pass false as the second argument, so a code made by
			// GetCode uses the same settings Parse reads with.
			var gdata = JsonUtility.NetSerialize<LData>(this, false);
			return StringUtility.GetHexString(gdata);
		}

		/// <summary>端末情報を識別し、妥当性を判定</summary>
		/// <param name="terminal">端末情報</param>
		/// <returns>妥当性が確認できれば真</returns>
		public bool IsValid(TerminalId terminal)
		{
			// ライセンスキー無し、端末情報無しの場合は共に無効
			if(Terminal.IsEmpty || License.IsEmpty)
			{
				return false;
			}
			// 保存している端末情報と指定した端末情報が一致するか確認
			if(Terminal != terminal)
			{
				return false;
			}
			return true;
		}
	}
}
