/*
 * Card record position bar size choices, from hidden (None) through Small, Medium and Large.
 */
using CommonData;
using System.Windows;

namespace Main.PcSetting {
	/// <summary>
	/// カードにレコード内位置バーを表示するかどうか
	/// </summary>
	public enum CardRecordPositionBarSize {
		[Name("非表示")]
		None,
		[Name("小")]
		Small,
		[Name("中")]
		Medium,
		[Name("大")]
		Large,
	}
}
