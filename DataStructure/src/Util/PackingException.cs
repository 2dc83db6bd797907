/*
 * Exception with two messages: msg and the optional inner exception go to the base Exception,
 * while UserMsg keeps separate text meant for the UI.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DataStructure.Util {
    [Serializable]
    public class PackingException : Exception {
        public PackingException(string msg, string userMsg, Exception innerException = null)
            : base(msg, innerException) {
            this.UserMsg = userMsg;
        }

        /// <summary>
        /// UI表示用メッセージを返します。
        /// </summary>
        public string UserMsg { get; }
    }
}
