/*
 * Runs an action now, or defers it while Begin scopes are open and runs it once when the open
 * count returns to zero.
 */
using System;

namespace UtilitiesLib.Basic
{
    public class PendingActionRunner
    {
        private readonly Action _action;
        private int _pendingCount = 0;
        /// <summary>
        /// Repeated deferred requests collapse into this flag, giving one run.
        /// </summary>
        private bool _hasRequest = false;

        public PendingActionRunner(Action action)
        {
            _action = action;
        }

        public void RequestRun()
        {
            if (_pendingCount > 0)
            {
                _hasRequest = true;
                return;
            }

            _action.Invoke();
            _hasRequest = false;
        }

        public void RunPendingAction()
        {
            if (!_hasRequest || _pendingCount > 0)
            {
                return;
            }

            _action.Invoke();
            _hasRequest = false;
        }

        public IDisposable Begin()
        {
            ++_pendingCount;

            // Decrementing before the check means only the outermost release, at count zero, runs
            // the action.
            return new Disposer(() => { --_pendingCount; RunPendingAction(); });
        }

    }
}
