// Stand-in for the Independentsoft.Sip library (not available): the small value types of a SIP
// user agent that Cti uses.
using System;

namespace Independentsoft.Sip
{
    /// <summary>SIP request methods (RFC 3261 and extensions).</summary>
    public enum SipMethod
    {
        REGISTER,
        INVITE,
        ACK,
        CANCEL,
        BYE,
        OPTIONS,
        INFO,
        NOTIFY,
        SUBSCRIBE,
        MESSAGE,
        UPDATE,
        PRACK,
        REFER,
        PUBLISH
    }

    /// <summary>Headers reached through <see cref="HeaderCollection"/> by name.</summary>
    public enum StandardHeader
    {
        Expires,
        Route
    }

    /// <summary>A From or To value: display name and SIP address (the URI without brackets).</summary>
    public class ContactInfo
    {
        public ContactInfo(string address) : this(null, address)
        {
        }

        public ContactInfo(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }
        public string Address { get; }
    }

    /// <summary>A Contact value with its expires parameter (null when absent).</summary>
    public class Contact
    {
        public Contact(string address, string expires = null)
        {
            Address = address;
            Expires = expires;
        }

        public string Address { get; }
        public string Expires { get; }
    }

    public class RequestEventArgs : EventArgs
    {
        public RequestEventArgs(Request request)
        {
            Request = request;
        }

        public Request Request { get; }
    }

    public class WriteLogEventArgs : EventArgs
    {
        public WriteLogEventArgs(string log)
        {
            Log = log;
        }

        public string Log { get; }
    }

    /// <summary>Receives the text of every SIP message sent and received.</summary>
    public class Logger
    {
        public event EventHandler<WriteLogEventArgs> WriteLog;

        internal void Write(string log)
        {
            WriteLog?.Invoke(this, new WriteLogEventArgs(log));
        }
    }

    /// <summary>Thrown when the server gives no final response in time.</summary>
    public class TimeoutException : System.TimeoutException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    /// <summary>A request sent and the final response it got.</summary>
    public class RequestResponse
    {
        internal RequestResponse(Request request, Response response)
        {
            Request = request;
            Response = response;
        }

        public Request Request { get; }
        public Response Response { get; }
    }
}
