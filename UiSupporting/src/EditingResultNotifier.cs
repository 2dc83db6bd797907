using System.Threading.Tasks;

namespace UiSupporting
{
    /// <summary>
    /// An event notifier that triggers on editing results
    /// so that it can be used in async code
    /// </summary>
    public class EditingResultNotifier
    {
        private readonly object _lock = new object();
        private EditingResult _result = null;

        /// <summary>
        /// Publish a result (to wake up waiting tasks)
        /// </summary>
        /// <param name="result"></param>
        public void Notify(EditingResult result)
        {
            lock (_lock)
            {
                // This overwrites any result not yet taken, and passing null wakes waiters without
                // releasing any.
                _result = result;
                System.Threading.Monitor.PulseAll(_lock);
            }
        }

        /// <summary>
        /// wait for notification (to be called in non-UI thread)
        /// </summary>
        /// <returns>the result</returns>
        public EditingResult WaitForResult()
        {
            EditingResult result;
            lock (_lock)
            {
                // The loop rechecks after every wake, and returns at once if a result was
                // published before anyone waited.
                while (true)
                {
                    // any spurious wakes?
                    if (_result != null)
                    {
                        result = _result;
                        // Clearing lets only one waiter take this result; the others woken by
                        // PulseAll find null and wait again.
                        _result = null;
                        break;
                    }
                    else
                    {
                        // wait to be pulsed
                        System.Threading.Monitor.Wait(_lock);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// If we are async anyway, it is probably useful to have an
        /// async wait function so we don't need to block a dedicated thread.
        /// 
        /// This will still be blocked while the task runs, but at least the calling context thread is freed,
        /// so it should be better
        /// </summary>
        /// <returns></returns>
        public Task<EditingResult> WaitForResultAsync()
        {
            // A thread-pool thread stays blocked for the whole wait.
            return Task<EditingResult>.Run(() => this.WaitForResult());
        }
    }
}
