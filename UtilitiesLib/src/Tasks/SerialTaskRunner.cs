using System;
using System.Threading;

namespace UtilitiesLib.Tasks {
	/// <summary>
	/// 処理を一つずつ実行させる。Beginは前の処理のDisposeまで待ち、返したオブジェクトのDisposeで次を通す。
	/// スレッドに縛られないので、awaitをまたぐusingでも使える。
	/// </summary>
	public class SerialTaskRunner {
		private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
		private int _ownerThreadId;

		public IDisposable Begin() => Begin(false);

		/// <summary>allowReentryなら、実行中の処理と同じスレッドからの呼び出しは待たずに通す</summary>
		public IDisposable Begin(bool allowReentry) {
			var threadId = Thread.CurrentThread.ManagedThreadId;
			// Reentry is matched by thread id. After an await, a nested Begin on another thread
			// waits for the outer Dispose.
			if (allowReentry && Volatile.Read(ref _ownerThreadId) == threadId)
				return new Disposer(() => { });
			_semaphore.Wait();
			Volatile.Write(ref _ownerThreadId, threadId);
			return new Disposer(() => {
				// The owner is cleared before Release, so this write cannot overwrite the id set
				// by the next owner.
				Volatile.Write(ref _ownerThreadId, 0);
				_semaphore.Release();
			});
		}
	}
}
