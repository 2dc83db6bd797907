/*
 * Stores a terminal's identity together with a public key array and a verification value. The
 * extension methods count a TermData as initialized once Ps is set. They also bundle its terminal
 * id and key with a caller-supplied private key into a SecureTerminal. When there is no TermData,
 * the id falls back to 0 and the key to null.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using UtilitiesLib.Basic;
using UtilitiesLib.Log;
using WebApiCommon.License;

namespace Main.Data.Sub
{
	/// <summary>
	/// 端末情報
	/// </summary>
	public class TermData
	{
		/// <summary>端末情報</summary>
		public TerminalId Terminal { get; set; }
		/// <summary>Publicキー</summary>
		public long[] Ps { get; set; }
		/// <summary>検証用の値</summary>
		public long Vc { get; set; }
	}
	static class TermDataExtensions
	{
		/// <summary>初期化済みの場合は真</summary>
		public static bool IsInitialized(this TermData termData)
		{
			// The null-conditional access makes a null TermData count as uninitialized instead of
			// throwing.
			return (termData?.Ps != null);
		}
		/// <summary>セキュア端末データを取得</summary>
		/// <param name="dps">Private DHキー</param>
		public static DataStructure.Net.SecureTerminal GetSecureTerminal(this TermData termData, long[] dps)
		{
			// These defaults are what the SecureTerminal gets when termData is null.
			long terminal = 0;
			long[] ps = null;
			if(termData != null)
			{
				terminal = termData.Terminal.Id;
				ps = termData.Ps;
			}
			var result = new DataStructure.Net.SecureTerminal
			{
				Terminal = terminal,
				Ps = ps,
				Dps = dps,
			};
			return result;
		}
	}
}
