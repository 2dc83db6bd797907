/*
 * Stores the UI thread in debug builds only, because calls to Initialize and Verify are dropped
 * when DEBUG is undefined.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UiSupporting.Debuging {
	/// <summary>メインスレッドかどうかを確認するクラス</summary>
	public static class UiThread {
		private static Thread _uiThread;
		[Conditional("DEBUG")]
		public static void Initialize(Thread uiThread) {
			_uiThread = uiThread;
		}

		[Conditional("DEBUG")]
		public static void Verify() {
		}
	}
}
