using System;

namespace UtilitiesLib {
	/// <summary>予期しない例外に、実行していた処理名と補足情報を添えてエラーログへ渡す</summary>
	public class UnexpectedException : Exception {
		/// <summary>実行していた処理の名前</summary>
		public string? Operation { get; }

		/// <summary>補足情報。ログにはToString()の結果が残る</summary>
		public object? Information { get; }

		/// <summary>
		/// Operation and information may be null. StaticLog.UnexpectedException passes null for
		/// information.
		/// </summary>
		public UnexpectedException(string message, Exception? innerException, string? operation, object? information)
			: base(message, innerException) {
			Operation = operation;
			Information = information;
		}
	}

	/// <summary>処理を続けられない状態。Messageはそのまま利用者に示す文言</summary>
	public class UnsustainableException : Exception {
		/// <summary>
		/// The message is shown to the user as is.
		/// </summary>
		public UnsustainableException(string message, Exception? innerException = null) : base(message, innerException) {
		}
	}
}
