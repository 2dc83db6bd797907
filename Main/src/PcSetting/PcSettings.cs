/*
 * Data classes for the settings kept per PC. PcSettingContent groups the card, message-suppression
 * and browser sections, each null until set, and the setting panes replace them with new objects.
 * PcSettingBrowserContent converts to and from BrowserSetting: it keeps a separate option for each
 * browser type but passes on only the option of the selected type. PcSettingCheckContext carries
 * the selected browser type to the settings checks.
 */
using CommonData;
using UtilitiesLib;
using UtilitiesLib.Net;

namespace Main.PcSetting
{
	#region Input

	public class PcSettingCheckContext
	{
		/// <summary>
		/// 選択しているブラウザ種別
		/// </summary>
		public BrowserType BrowserType { get; set; }

	}

	#endregion

	#region Content

	/// <summary>
	/// この端末用のユーザごとの集も概要項目を集めたクラス
	/// </summary>
	public class PcSettingContent
	{
		/// <summary>
		/// カード表示に関する情報
		/// </summary>
		public PcSettingCardContent Card { get; set; }

		/// <summary>
		/// メッセージの抑制に関する情報
		/// </summary>
		public MessageSuppressionContent Message { get; set; }

		/// <summary>
		/// ブラウザに関する情報
		/// </summary>
		public PcSettingBrowserContent Browser { get; set; }
	}

	/// <summary>
	/// Medium is also the value the card pane falls back to when no card settings are stored or no
	/// size is selected.
	/// </summary>
	public class PcSettingCardContent
	{
		/// <summary>
		/// レコード位置バーのサイズ
		/// </summary>
		public CardRecordPositionBarSize RecordPositionBarSize { get; set; } = CardRecordPositionBarSize.Medium;
	}

	/// <summary>
	/// メッセージの抑制の情報
	/// </summary>
	public class MessageSuppressionContent
	{
		/// <summary>
		/// タブの名称
		/// </summary>
		public const string Name = "メッセージの抑制";

		/// <summary>
		/// カード移動確認メッセージを抑制するか
		/// </summary>
		public bool CardRecordMoved { get; set; }

		/// <summary>
		/// タブ非表示コンボ時の確認メッセージを抑制するか
		/// </summary>
		public bool CardTabHidden { get; set; }

		/// <summary>
		/// タブ非フィールド項目入力時の確認メッセージを抑制するか
		/// </summary>
		public bool CardTabFieldHidden { get; set; }

		/// <summary>
		/// 非表示コンボ項目入力時の確認メッセージを抑制するか
		/// </summary>
		public bool TableFieldHidden { get; set; }

		/// <summary>
		/// フィールド表示設定画面でデフォルトの並び順ではなく独自の並び順を使用している場合に表示するメッセージを抑制するか
		/// </summary>
		public bool FieldDisplaySettingCustomOrder { get; set; }
	}

	public class PcSettingBrowserContent
	{
		/// <summary>
		/// ブラウザの種別
		/// </summary>
		public BrowserType Type { get; set; }

		/// <summary>
		/// Edgeの追加オプション
		/// </summary>
		public PcSettingBrowserOptionContent EdgeOption { get; set; }

		/// <summary>
		/// Chromeの追加オプション
		/// </summary>
		public PcSettingBrowserOptionContent ChromeOption { get; set; }

		/// <summary>
		/// Firefoxの追加オプション
		/// </summary>
		public PcSettingBrowserOptionContent FirefoxOption { get; set; }

		/// <summary>
		/// Operaの追加オプション
		/// </summary>
		public PcSettingBrowserOptionContent OperaOption { get; set; }

		/// <summary>
		/// 任意のブラウザの設定
		/// </summary>
		public PcSettingBrowserOptionContent CustomOption { get; set; }

		/// <summary>
		/// このモデルの関する情報を <see cref="BrowserSetting"/> とする
		/// </summary>
		/// <returns>ブラウザ起動情報</returns>
		public BrowserSetting GetBrowserSetting()
		{
			// Only the option for Type supplies Args, so arguments saved for other browsers are
			// left out. CustomBrowserPath is read from CustomOption whatever Type is; for example,
			// with Type Chrome and a saved custom path, that path is still passed on.
			return new BrowserSetting
			{
				Type = Type,
				BrowserArgs = GetCurrentOption()?.Args,
				CustomBrowserPath = CustomOption?.Path
			};
		}

		/// <summary>
		/// <see cref="BrowserSetting"/> の情報を設定する
		/// </summary>
		/// <param name="browserSetting">設定するブラウザ設定</param>
		public void Set(BrowserSetting browserSetting)
		{
			// A null argument leaves every property unchanged.
			if (browserSetting == null) return;

			// Each call stores a new option object for the incoming type only, and the options of
			// other browsers are kept. For Custom the path is copied as well; for OsStandard the
			// args are dropped because no slot holds them.
			var option = new PcSettingBrowserOptionContent { Args = browserSetting.BrowserArgs };
			Type = browserSetting.Type;
			switch (Type)
			{
				case BrowserType.OsStandard:
					break;
				case BrowserType.Edge:
					EdgeOption = option;
					break;
				case BrowserType.Chrome:
					ChromeOption = option;
					break;
				case BrowserType.Firefox:
					FirefoxOption = option;
					break;
				case BrowserType.Opera:
					OperaOption = option;
					break;
				case BrowserType.Custom:
					option.Path = browserSetting.CustomBrowserPath;
					CustomOption = option;
					break;
				default:
					// An enum value outside the six handled cases throws here, after Type has
					// already been assigned.
					throw new System.ArgumentOutOfRangeException();
			}
		}

		private PcSettingBrowserOptionContent GetCurrentOption()
		{
			// OsStandard has no option slot, so GetBrowserSetting returns null Args for it.
			switch (Type)
			{
				case BrowserType.OsStandard:
					return null;
				case BrowserType.Edge:
					return EdgeOption;
				case BrowserType.Chrome:
					return ChromeOption;
				case BrowserType.Firefox:
					return FirefoxOption;
				case BrowserType.Opera:
					return OperaOption;
				case BrowserType.Custom:
					return CustomOption;
				default:
					throw new System.ArgumentOutOfRangeException();
			}
		}
	}

	public class PcSettingBrowserOptionContent
	{
		/// <summary>
		/// アプリケーションのパス
		/// </summary>
		public string Path { get; set; }

		/// <summary>
		/// コマンドライン引数
		/// </summary>
		public string Args { get; set; }

		/// <summary>
		/// このインスタンスの持つ値がすべて空かどうか
		/// </summary>
		/// <returns>空ならtrue</returns>
		public bool IsEmpty()
		{
			// True only when both Path and Args are null or empty; a string of only whitespace
			// counts as not empty.
			return string.IsNullOrEmpty(Path) && string.IsNullOrEmpty(Args);
		}
	}

	#endregion
}
