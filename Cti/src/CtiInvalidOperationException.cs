using System;

namespace Cti
{
    /// <summary>
    /// The exception that is thrown when a CTI is used in a wrong order, e.g. started twice.
    /// </summary>
    public class CtiInvalidOperationException : InvalidOperationException
    {
        public CtiInvalidOperationException(string msg) : base(msg) { }
    }
}
