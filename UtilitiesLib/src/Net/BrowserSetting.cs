namespace UtilitiesLib.Net {
	/// <summary>URLを開くブラウザの設定</summary>
	public class BrowserSetting {
		/// <summary>
		/// OsStandard by default, so an untouched setting opens URLs through the shell.
		/// </summary>
		public BrowserType Type { get; set; } = BrowserType.OsStandard;

		/// <summary>URLの前に付けるコマンドライン引数</summary>
		public string? BrowserArgs { get; set; }

		/// <summary>Customのときに起動する実行ファイル</summary>
		public string? CustomBrowserPath { get; set; }
	}
}
