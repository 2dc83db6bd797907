using System;
using System.Threading;
using UtilitiesLib.Log;

namespace UtilitiesLib.Threading {
	/// <summary>
	/// Notifyから DelayTimeSec 秒たつと、専用スレッドで処理を一度実行する。待ち時間中のNotifyは待ち時間をやり直す。
	/// Stopでスレッドを止める。
	/// </summary>
	public class DelayedActionThread {
		private readonly Action _action;
		private readonly object _lock = new object();
		private readonly Thread _thread;
		private DateTime? _dueTime;
		private bool _stopping;

		public int DelayTimeSec { get; set; } = 60;

		/// <summary>Stopで、実行中の処理の終わりを待つ最大秒数</summary>
		public int StopTimeoutSec { get; set; } = 30;

		public Logger? DebugLogger { get; set; }

		public DelayedActionThread(Action action) {
			_action = action;
			// A background thread does not keep the process alive if Stop is never called.
			_thread = new Thread(Run) { IsBackground = true, Name = nameof(DelayedActionThread) };
			_thread.Start();
		}

		/// <summary>実行を予約する(予約済みなら待ち時間をやり直す)</summary>
		public void Notify() {
			lock (_lock) {
				if (_stopping) return;
				// DelayTimeSec is read at Notify time, so a change applies only to later Notify
				// calls.
				_dueTime = DateTime.UtcNow.AddSeconds(DelayTimeSec);
				// Wakes Run so it recomputes its wait against the new due time.
				Monitor.PulseAll(_lock);
			}
			DebugLogger?.WriteLine("DelayedActionThread: notified");
		}

		/// <summary>スレッドを止める。executeLastActionなら、予約が残っていればこの呼び出しの中で実行する</summary>
		public void Stop(bool executeLastAction) {
			bool pending;
			lock (_lock) {
				_stopping = true;
				// The reservation is taken and cleared under the lock, so Run cannot also execute
				// it.
				pending = _dueTime != null;
				_dueTime = null;
				Monitor.PulseAll(_lock);
			}
			// After a timeout, the last action may run while an action is still running on the
			// thread.
			if (!_thread.Join(TimeSpan.FromSeconds(StopTimeoutSec)))
				DebugLogger?.WriteLine("DelayedActionThread: stop timed out");
			if (executeLastAction && pending) {
				DebugLogger?.WriteLine("DelayedActionThread: last action");
				// The last action runs on the caller's thread, and its exceptions are not caught
				// here.
				_action();
			}
		}

		private void Run() {
			while (true) {
				lock (_lock) {
					while (true) {
						if (_stopping) return;
						if (_dueTime == null) {
							Monitor.Wait(_lock);
							continue;
						}
						// UtcNow keeps wall-clock changes from stretching or shortening the wait.
						var wait = _dueTime.Value - DateTime.UtcNow;
						if (wait <= TimeSpan.Zero) break;
						// Woken by Notify, Stop or the timeout. The loop rechecks because the due
						// time may have moved.
						Monitor.Wait(_lock, wait);
					}
					// Cleared before the action runs, so a Notify during the action schedules one
					// more run.
					_dueTime = null;
				}
				try {
					DebugLogger?.WriteLine("DelayedActionThread: action");
					_action();
				} catch (Exception e) when (e.CanCatch()) {
					StaticLog.Error("DelayedActionThread", e);
				}
			}
		}
	}
}
