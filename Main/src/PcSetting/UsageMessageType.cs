/*
 * Kinds of user action that can prompt a usage message, numbered explicitly from 0 to 4.
 */
using CommonData;

namespace Main.PcSetting {
	public enum UsageMessageType {
		[Name("カードでレコードを移動した時")]
		CardRecordMoved = 0,
		[Name("カードでタブを非表示にした時")]
		CardTabHidden = 1,
		[Name("カードでタブ内のフィールドを非表示にした時")]
		CardTabFieldHidden = 2,
		[Name("表でフィールドを非表示にした時")]
		TableFieldHidden = 3,
		[Name("階層/フィールド表示設定で「カスタム」順を選択した時")]
		FieldDisplaySettingCustomOrder = 4
	}
}
