using System;

namespace UtilitiesLib.Net {
	/// <summary>Webページ関係のユーティリティ</summary>
	public static class WebPageUtility {
		/// <summary>http または https の絶対URLか</summary>
		public static bool IsHttpUrl(string url) =>
			Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
	}
}
