using System;

namespace DataStructure.Serialization
{
    /// <summary>
    /// Serializing exception.
    /// </summary>
    public class SerializingException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SerializingException"/> class. 
        /// </summary>
        /// <param name="msg">Message to pass to upstream.</param>
        public SerializingException(string msg)
            : base(msg)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerializingException"/> class. 
        /// </summary>
        /// <param name="msg">Message to pass to upstream.</param>
        /// <param name="e">Other exception.</param>
        public SerializingException(string msg, Exception e)
            : base(msg, e)
        {
        }

        /// <summary>
        /// Checks the if parameter is true.
        /// </summary>
        /// <param name="b">if set to <c>true</c> [b].</param>
        /// <param name="msg">The message.</param>
        public static void Check(bool b, string msg)
        {
            // A true condition returns silently. The message argument is still evaluated by the
            // caller on every call, even when the check passes.
            if (!b)
            {
                // Thrown with no inner exception, so InnerException is null and the caller sees
                // only msg; a null msg leaves the default exception message.
                throw new SerializingException(msg);
            }
        }
    }
}
