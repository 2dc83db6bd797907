/*
 * Exception type carrying a message and, optionally, the exception that caused it.
 */
using CommonData;
using System;

namespace DataStructure
{
    public class DbFatalException : Exception
    {
        public DbFatalException(String msg) : base(msg) { }
        /// <summary>
        /// Passing e to the base keeps it as InnerException.
        /// </summary>
        public DbFatalException(String msg, Exception e) : base(msg, e) { }
    }
}
