/*
 * Ties a WPF button to a run delegate and an optional check delegate. The check sets the button's
 * opacity (1.0 or 0.5) and decides whether a click runs the action or shows the check's error in a
 * message box. The button's IsEnabled is never changed, so a half-transparent button still raises
 * Click.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace UiSupporting.Buttons {
	/// <summary>
	/// ボタンコントロールを操作しやすくするクラスです。
	/// 可能かチェックするロジックも付加できます。
	/// </summary>
	public class ButtonController {
		/// <summary>コンストラクタ</summary>
		private ButtonController(
			Button button, Action<Button> runAction, Func<Button, CheckResult> checkAction,
			string tooltip) {
			_button = button;
			_runAction = runAction;
			_checkAction = checkAction;
			if (tooltip != null) {
				button.ToolTip = tooltip;
			}

			// Sets the starting opacity. Nothing in this class runs the check again later, so
			// callers must call UpdateEnable when the check's inputs change.
			UpdateEnable();
			button.Click += ButtonClick;
		}

		/// <summary>
		/// ボタン処理を追加する
		/// </summary>
		/// <param name="button">ボタンコントロール</param>
		/// <param name="runAction">押したときに行う動作を記述したデリゲート</param>
		/// <param name="checkAction">ボタン動作前に行いたい確認動作を記述したデリゲート</param>
		/// <param name="tooltip">ツールチップに表示するメッセージ</param>
		/// <returns>作成したコントローラー</returns>
		public static ButtonController Add(
			Button button, Action<Button> runAction,
			Func<Button, CheckResult> checkAction = null,
			string tooltip = null) {
			return new ButtonController(button, runAction, checkAction, tooltip);
		}

		/// <summary>
		/// 押せるか調べ、押せるかどうかから
		/// ボタンの透過率を更新します。
		/// </summary>
		public void UpdateEnable() {
			double opa = Check().IsSuccess ? 1.0 : 0.5;

			// The property is written only when the value differs, so there is no needless change
			// when the opacity is already 1.0 or 0.5.
			if (Math.Abs(_button.Opacity - opa) > double.Epsilon) {
				_button.Opacity = opa;
			}
		}

		/// <summary>
		/// ボタン動作を実行します。
		/// まず可能かチェックしてから動作を行います。
		/// </summary>
		/// <returns>成功した場合はtrue、失敗した場合はfalse</returns>
		public bool Run(bool showErrorMessage = true) {
			CheckResult result = Check();
			if (result.IsSuccess) {
				_runAction(_button);
				return true;
			}

			if (showErrorMessage) {
				// A failing result with no title uses the default title. With showErrorMessage
				// false the failure is silent, and only the false return reports it.
				string title = result.ErrorTitle ?? "エラー";
				MessageBox.Show(result.ErrorMessage, title);
			}
			return false;
		}

		/// <summary>
		/// ボタン動作を確認します。
		/// 実際のボタン動作を行う前に行う確認動作を実行します。
		/// </summary>
		/// <returns>動作可能かどうかを判定できる結果オブジェクト</returns>
		private CheckResult Check() {
			return _checkAction == null
				? CheckResult.Success()
				: _checkAction(_button);
		}

		/// <summary>
		/// ButtonClickイベントのハンドラメソッドです。
		/// </summary>
		private void ButtonClick(object sender, RoutedEventArgs e) {
			Run();
		}

		/// <summary>
		/// デバッグビルド時にのみ有効化されます。
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		private void VerifyThread() {
		}

		/// <summary>ボタン</summary>
		private readonly Button _button;

		/// <summary>ボタンが押された時に実行されます</summary>
		private readonly Action<Button> _runAction;

		/// <summary>実行可能かをチェックします</summary>
		private readonly Func<Button, CheckResult> _checkAction;
	}
}
