// Stand-in for Microsoft.ServiceBus.Messaging.MessagingException and MessagingEntityAlreadyExistsException.
using System;

namespace Microsoft.ServiceBus.Messaging
{
    public class MessagingException : Exception
    {
        public MessagingException(string message) : base(message)
        {
        }

        /// <summary>
        /// Always false here, unlike the library.
        /// </summary>
        public bool IsTransient { get; protected set; }
    }

    public class MessagingEntityAlreadyExistsException : MessagingException
    {
        public MessagingEntityAlreadyExistsException(string message) : base(message)
        {
        }
    }
}
