/*
 * Menu captions and usage messages for the PC settings, plus reading and writing whether a message
 * is suppressed. Suppression flags are reached by reflection: each UsageMessageType member name
 * must match a bool property of MessageSuppressionContent.
 */
namespace Main.PcSetting
{
	public static class PcSettingUtility
	{
		public const string CardTabDisplayMenu = "表示タブ";
		public const string CardTabFieldHiddenMenu = "表示フィールド (タブ内)";
		public const string CardTabFieldDisplayMenu = "タブ内の表示フィールド...";

		public const string FieldDisplayMenu = "表示フィールド...";
		public const string FieldWidthMenu = "フィールドの表示幅...";

		/// <summary>
		/// Loads the settings file on every call. When nothing is loaded or there is no Message
		/// section, no message counts as suppressed.
		/// </summary>
		public static bool IsMessageSuppressed(UsageMessageType type)
		{
			var pcSetting = PcSettingWindow.LoadContent();
			var suppression = pcSetting?.Message;
			if (suppression == null)
			{
				return false;
			}

			return GetMessageSuppression(suppression, type);
		}

		/// <summary>
		/// Any message type not listed below throws ArgumentOutOfRangeException.
		/// </summary>
		public static string GetMessage(UsageMessageType type)
		{
			switch (type)
			{
				case UsageMessageType.CardRecordMoved:
					return "次へ(前へ)移動するレコードを決定するために表と連結します。";

				case UsageMessageType.CardTabHidden:
					return "閉じたタブはカード右上の▼メニューの「表示タブ」から再度開くことが出来ます。";

				case UsageMessageType.CardTabFieldHidden:
					return "非表示にしたフィードはカード右上の▼メニューの「タブ内の表示フィールド...」から表示出来ます。";

				case UsageMessageType.TableFieldHidden:
					return "非表示にしたフィードは表右上の▼メニューの「表示フィールド...」から表示出来ます。";

				case UsageMessageType.FieldDisplaySettingCustomOrder:
					return "「カスタム」にするとテーブル定義でフィールド順を変えても反映されなくなります。\nフィールドを追加すると初期状態は非表示になります。";

				default:
					throw new System.ArgumentOutOfRangeException(nameof(type), type, null);
			}
		}

		/// <summary>
		/// For example, CardTabHidden reads the property named CardTabHidden. If no such property
		/// exists, GetProperty returns null and the GetValue call throws NullReferenceException.
		/// </summary>
		public static bool GetMessageSuppression(MessageSuppressionContent content, UsageMessageType type)
		{
			return (bool)typeof(MessageSuppressionContent).GetProperty(type.ToString())!.GetValue(content)!;
		}

		/// <summary>
		/// Uses the same name mapping as GetMessageSuppression, so the same missing-property
		/// failure applies.
		/// </summary>
		public static void SetMessageSuppression(MessageSuppressionContent content, UsageMessageType type, bool b)
		{
			typeof(MessageSuppressionContent).GetProperty(type.ToString())!.SetValue(content, b);
		}
	}
}
