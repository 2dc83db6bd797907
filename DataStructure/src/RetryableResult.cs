/*
 * Result of an operation that carries an optional error text and a retry flag. An action passed to
 * GetOk runs on every Dispose call, so callers can wrap the result in using to run it. GetError
 * results have no action.
 */
using System;

namespace DataStructure {
    public class RetryableResult : IDisposable {
        private readonly Action _completionAction;
        public bool ShouldRetry { get; }

        /// <summary>
        /// エラー文章。
        /// <see cref="ShouldRetry"/> == true の場合に、メッセージ表示に使われる。
        /// </summary>
        public string Error { get; }
        public bool HasError => Error != null;
        public bool DoneErrorMessage { get; set; }
        RetryableResult(string error, bool shouldRetry, Action completionAction) {
            ShouldRetry = shouldRetry;
            Error = error;
            _completionAction = completionAction;
        }
        /// <summary>
        /// Returns null when there is no error, and an empty string when the error has already been
        /// shown (DoneErrorMessage); otherwise it returns Error.
        /// </summary>
        public string GetErrorMessage() {
            if ( HasError ) {
                return DoneErrorMessage ? "" : Error;
            }
            return null;
        }

        #region [Creators]

        /// <summary>
        /// No error and no retry; the optional action runs on Dispose.
        /// </summary>
        public static RetryableResult GetOk(Action completionAction = null) => new ( null, false, completionAction );
        public static RetryableResult GetError(string error, bool shouldRetry = false, bool doneErrorMessage = false) 
            => new ( error, shouldRetry, null ) { DoneErrorMessage = doneErrorMessage };

        #endregion
        public void Dispose() {
            _completionAction?.Invoke();
        }
    }
}
