/*
 * Shows a cancellable waiting dialog during shared DB setup while other code reports progress. The
 * dialog's background task blocks in WaitProcess until Close is called from elsewhere. SetProgress
 * forwards progress values to the dialog and returns false once the user has cancelled.
 */
using System.Windows;
using UiSupporting.Dialogs;
using UtilitiesLib.Basic;
using DbConnectionStatus = DataStructure.Net.DbConnectionStatus;
using DbConnectionEvent = DataStructure.Net.DbConnectionEvent;

namespace Main.DbShare
{
    public class ShareDbInitializer
    {
        private readonly WaitingDialog _waitingDialog;
        private IProgress _progress;
        /// <summary>
        /// Guarded by _runningLock. Close clears it and wakes the waiting task.
        /// </summary>
        private bool _isRunning = true;
        private readonly object _runningLock = new object();

        public ShareDbInitializer(Window ownerWindow)
        {
            _waitingDialog = new WaitingDialog
            {
                Owner = ownerWindow,
                Title = "準備中...",
                RunWithTask = true,
                CanCancel = true,
                ProgressFunc = progress => WaitProcess(progress)
            };
        }

        public void ShowDialog()
        {
            _waitingDialog.ShowDialog();
        }

        private object WaitProcess(IProgress progress)
        {
            // Until this runs, _progress is null and SetProgress drops progress values.
            _progress = progress;
            lock (_runningLock)
            {
                // The loop rechecks the flag after each wake-up. If Close ran before the wait
                // started, the flag is already false and the method returns at once.
                while (_isRunning)
                {
                    System.Threading.Monitor.Wait(_runningLock);
                }
            }
            return null;
        }

        public void Close()
        {
            lock (_runningLock)
            {
                _isRunning = false;
                // Every thread waiting on the lock is woken so it can see the cleared flag.
                System.Threading.Monitor.PulseAll(_runningLock);
            }
        }

        public bool SetProgress(DbConnectionEvent dbConnectionEvent)
        {
            // Returns false after the user cancels the dialog, so the caller can stop. Progress
            // values are forwarded only for Progress status events.
            if (_waitingDialog.IsCanceled) return false;
            
            if (dbConnectionEvent.Status == DbConnectionStatus.Progress)
            {
                _progress?.SetValue(dbConnectionEvent.Progress);
            }

            return true;
        }
    }
}
