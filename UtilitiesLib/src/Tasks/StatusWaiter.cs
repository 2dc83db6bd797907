using System.Threading.Tasks;

namespace UtilitiesLib.Tasks {
	/// <summary>一度だけ通知される状態を待つ。通知後のWaitAsyncはすぐに通知された値を返す</summary>
	public class StatusWaiter<T> {
		/// <summary>
		/// RunContinuationsAsynchronously keeps awaiting code from running inside Notify on the
		/// notifying thread.
		/// </summary>
		private readonly TaskCompletionSource<T> _source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

		/// <summary>待っている処理に値を渡す。二度目以降の通知は無視する</summary>
		public void Notify(T value) => _source.TrySetResult(value);

		public Task<T> WaitAsync() => _source.Task;
	}
}
