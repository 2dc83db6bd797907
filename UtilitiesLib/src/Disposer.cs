using System;
using System.Threading;

namespace UtilitiesLib {
	/// <summary>Dispose時に指定した処理を一度だけ実行する。</summary>
	public class Disposer : IDisposable {
		private Action? _onDispose;

		public Disposer(Action onDispose) {
			_onDispose = onDispose;
		}

		public void Dispose() {
			// The action runs at most once, even when Dispose is called again or from two threads.
			Interlocked.Exchange(ref _onDispose, null)?.Invoke();
		}
	}
}
