using System;
using System.Threading;

namespace UtilitiesLib.Threading {
	/// <summary>名前付きミューテックスで、プロセスをまたいで排他する</summary>
	public class MutexHelper {
		private readonly string _name;

		public MutexHelper(string name) {
			_name = name;
		}

		/// <summary>取得するまで待つ。返したオブジェクトのDisposeで解放する(取得したスレッドで呼ぶこと)</summary>
		public IDisposable Lock() {
			var mutex = new Mutex(false, _name);
			try {
				mutex.WaitOne();
			} catch (AbandonedMutexException) {
				// The previous owner died without releasing; ownership passes to this thread.
			}
			return new Disposer(() => {
				mutex.ReleaseMutex();
				mutex.Dispose();
			});
		}
	}
}
