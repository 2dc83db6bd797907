/*
 * Carries the result of a button check: success is simply the absence of an error message, and the
 * optional title is used only for failures.
 */
namespace UiSupporting.Buttons {
	/// <summary> ボタン動作の確認結果を包むクラスです </summary>
	public class CheckResult {
		/// <summary>
		/// Because success is tested on the message alone, calling Error with a null message gives
		/// a result that reports success.
		/// </summary>
		public bool IsSuccess => _errorMsg == null;
		public string ErrorMessage => _errorMsg;
		public string ErrorTitle => _errorTitle;

		private CheckResult(string errorMsg, string title) {
			_errorMsg = errorMsg;
			_errorTitle = title;
		}

		/// <summary>チェック結果が成功したオブジェクトを返します</summary>
		/// <returns> チェック結果が成功したオブジェクトを返します</returns>
		public static CheckResult Success() {
			// Every success shares one instance, built with a null message so that IsSuccess
			// holds.
			return SuccessResult;
		}

		/// <summary>チェック結果がエラーのオブジェクトを返します</summary>
		/// <param name="message">エラーメッセージ</param>
		/// <param name="title">エラーメッセージのタイトル、省略された場合は「エラー」</param>
		/// <returns>チェック結果がエラーのオブジェクト</returns>
		public static CheckResult Error(string message, string title = null) {
			return new CheckResult(message, title);
		}

		/// <summary>エラーの場合は入り、エラーメッセージ。</summary>
		private readonly string _errorMsg;


		/// <summary>成功用のシングルトン</summary>
		// _errorMsg == null
		private static readonly CheckResult SuccessResult = new CheckResult(null, null);

		/// <summary>(エラーの場合)エラー画面に表示するタイトル</summary>
		/// <remarks>_errorMsg == nullの場合は、指定しても使われません</remarks>
		private readonly string _errorTitle;
	}
}
