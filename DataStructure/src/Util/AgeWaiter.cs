/*
 * Lets tasks wait until a reported age reaches a target age. SetAge only raises the target and
 * NotifyAge only raises the current age; both start at -1, so nothing waits until a higher target
 * is set. WaitForAge returns a task that blocks on the shared lock until NotifyAge pulses it.
 */
using System;
using System.Threading.Tasks;

namespace DataStructure.Util {

    /// <summary>
    /// 特定の年齢になるまで待つタイプのWaitはよく使われるので、クラス化しました
    /// .SetAge().Wait();のように使います
    /// </summary>
    public class AgeWaiter {

        public bool IsWaiting() {
            lock (_lock) {
                return _currentAge < _waitingAge;
            }
        }

        /// <summary>
        /// 指定の年齢になるまで待つように設定します
        /// </summary>
        public void SetAge(long waitingAge) {
            lock (_lock) {
                // Taking the maximum means a lower target never cancels a pending higher one.
                _waitingAge = Math.Max(_waitingAge, waitingAge);
            }
        }
        public Task WaitForAge() {
            return Task.Run(() => {
                lock (_lock) {
                    while (this.IsWaiting()) {
                        // Monitor.Wait releases _lock while blocked so NotifyAge can enter, and
                        // the loop rechecks after every pulse.
                        System.Threading.Monitor.Wait(_lock);
                    }
                }
            });
        }

        /// <summary>
        /// 年齢を通知します。
        /// 使用していいのはこいつだけなので、権限があるのはClientDatabase
        /// </summary>
        public void NotifyAge(long currentAge) {
            lock (_lock) {
                _currentAge = Math.Max(_currentAge, currentAge);
                // Example: after SetAge(5), NotifyAge(3) leaves waiters asleep and NotifyAge(5)
                // wakes them all.
                if (IsWaiting() == false) {
                    System.Threading.Monitor.PulseAll(_lock);
                }
            }
        }

        private readonly object _lock = new object();
        private long _waitingAge = -1;
        private long _currentAge = -1;
    }
}
