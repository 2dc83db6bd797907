/*
 * Holds one editable grid row for a display setting and converts it back to a DisplaySetting.
 */
using CommonData;
using System.ComponentModel;

namespace Main.Cti.Setting.Popup
{
	/// <summary>
	/// 表示設定の項目
	/// </summary>
	public class DisplayItem
	{
		public CtiDisplayKind Kind { get; set; }

		[DisplayName("項目")]
		public string Name => NameAttribute.GetName(Kind);

		[DisplayName("表示")]
		public bool IsShown { get; set; }

		[DisplayName("文字サイズ")]
		public FontSizeOption FontSize { get; set; }
		
		/// <summary>
		/// New rows default to shown and medium font; CtiPopupSetting overwrites both from the
		/// saved setting.
		/// </summary>
		public DisplayItem()
		{
			IsShown = true;
			FontSize = FontSizeOption.Medium;
		}

		public DisplaySetting GetSetting()
		{
			var setting = new DisplaySetting
			{
				Kind = Kind,
				IsShown = IsShown,
				FontSize = FontSize
			};

			return setting;
		}
	}
}
