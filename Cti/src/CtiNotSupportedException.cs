using System;

namespace Cti
{
    /// <summary>
    /// The exception that is thrown when something is called that is not supported by the underlying SIPProvider
    /// </summary>
    class CtiNotSupportedException : Exception
    {
        /// <summary>
        /// Create basic exception
        /// </summary>
        public CtiNotSupportedException(string msg) : base(msg) { }
        
        /// <summary>
        /// Create exception that is subexception
        /// </summary>
        public CtiNotSupportedException(string msg, Exception e) : base(msg, e) { }
    }
}
