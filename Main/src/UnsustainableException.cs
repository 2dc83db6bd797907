using System;

namespace Main
{
    /// <summary>
    /// An error after which the program can't go on; its message is shown to the user as is before the program
    /// ends (no error report is offered).
    /// </summary>
    public class UnsustainableException : Exception
    {
        public UnsustainableException(string message) : base(message)
        {
        }

        public UnsustainableException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
