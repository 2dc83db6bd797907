/*
 * Tracks whether an action is running on this instance, through Run or a Guard scope, and makes
 * nested attempts do nothing.
 */
using System;
using System.Threading;
using UtilitiesLib;
using UtilitiesLib.Basic;

namespace UiSupporting.UiUtilities {
    /// <summary>
    /// 再入防止機能
    /// </summary>
    public class NonReentrantBlock {
        #region Fields

        Thread _thread;

        #endregion
        #region Properties

        public bool IsRunning => _thread != null;

        #endregion
        #region Methods

        /// <summary>
        /// アクションを実行する
        /// </summary>
        /// <param name="action"></param>
        public void Run(Action action) {
            // A nested call returns silently without running the action; the stored thread is only
            // checked against null, as a busy marker.
            if (_thread != null) {
                return;
            }
            _thread = Thread.CurrentThread;
            try {
                action();
            } finally {
                _thread = null;
            }
        }

        /// <summary>
        /// 実行スコープを囲む
        /// </summary>
        /// <returns>スコープを抜けて再入可能になるように、スコープを抜けるサインをする「Disposer」</returns>
        public IDisposable Guard() {
            if (_thread != null) {
                // Nested guard: no reset action is passed, so only the outermost scope clears the
                // busy mark.
                return new Disposer(null);
            }
            _thread = Thread.CurrentThread;
            return new Disposer(() => _thread = null);
        }
        #endregion
    }
}
