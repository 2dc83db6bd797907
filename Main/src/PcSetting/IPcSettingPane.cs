using System.Windows;
using UiSupporting;

namespace Main.PcSetting {
	/// <summary>
	/// One page of the per-PC settings window; Initialize is called lazily before the page is
	/// shown.
	/// </summary>
	public interface IPcSettingPane {
		string DisplayName { get; }

		/// <summary>
		/// Lets the settings window show only the active page.
		/// </summary>
		Visibility Visibility { get; set; }

		/// <summary>
		/// 遅延初期化用のメソッド
		/// </summary>
		void Initialize(UiGlobal uiGlobal);

		/// <summary>
		/// 引数で指定した設定値で画面を表示させる。
		/// </summary>
		void UpdateControls(PcSettingContent content);

		/// <summary>
		/// エラーメッセージを返す
		/// ウィンドウ閉じるの直前で呼ばれる
		/// </summary>
		string CheckSetting(PcSettingCheckContext context);

		/// <summary>
		/// 現在の画面の状態から設定値を取得。
		/// </summary>
		void GetContent(PcSettingContent content, PcSettingCheckContext checkContext);
	}
}
