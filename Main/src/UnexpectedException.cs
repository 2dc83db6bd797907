using System;

namespace Main
{
    /// <summary>
    /// Wraps an error that should not happen, with what was being done and the data involved, for the error log.
    /// </summary>
    public class UnexpectedException : Exception
    {
        public string Operation { get; }

        public object Information { get; }

        public UnexpectedException(string message, Exception innerException, string operation, object information)
            : base(message, innerException)
        {
            Operation = operation;
            Information = information;
        }
    }
}
