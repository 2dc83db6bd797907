/*
 * Exception raised within this namespace that carries an ErrorCause alongside the message.
 */
using System;

namespace DataStructure.Net
{
    /// <summary>
    /// <see cref="DataStructure.Net"/> 内で発生させる例外のクラスです。
    /// </summary>
    public class NetHelperException : Exception
    {
        public ErrorCause Cause { get; }

        public NetHelperException(ErrorCause couse, Exception exception, string msg = null)
            : base(couse + (string.IsNullOrEmpty(msg) ? null : ": " + msg), exception)
        {
            Cause = couse;
        }

        public NetHelperException(ErrorCause couse, string msg)
            : base(msg)
        {
            Cause = couse;
        }

        public enum ErrorCause
        {
            Unknown,

            /// <summary>
            /// Web API へのアクセスでエラーレスポンスを受け取った場合
            /// </summary>
            AccessError,
        }
    }
}
