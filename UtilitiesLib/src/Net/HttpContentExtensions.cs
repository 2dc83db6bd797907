using System.Net.Http;
using System.Threading.Tasks;
using UtilitiesLib.Basic;

namespace UtilitiesLib.Net {
	/// <summary>HttpContentに対する拡張メソッド</summary>
	public static class HttpContentExtensions {
		/// <summary>JSONの本文をオブジェクトにする。読めないときはnull</summary>
		public static async Task<T?> GetObject<T>(this HttpContent content) where T : class {
			// The stream is disposed after Deserialize returns, so Deserialize must finish reading
			// synchronously.
			using var stream = await content.ReadAsStreamAsync();
			return JsonUtility.Deserialize<T>(stream);
		}
	}
}
