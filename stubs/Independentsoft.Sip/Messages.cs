// Stand-in for the Independentsoft.Sip library (not available): SIP requests and responses, their
// headers, and their text form (RFC 3261 section 7).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Independentsoft.Sip
{
    /// <summary>Message headers in order; names are matched without case and compact forms are expanded.</summary>
    public class HeaderCollection
    {
        private static readonly Dictionary<string, string> CompactForms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"i", "Call-ID"}, {"m", "Contact"}, {"e", "Content-Encoding"}, {"l", "Content-Length"},
            {"c", "Content-Type"}, {"f", "From"}, {"s", "Subject"}, {"k", "Supported"}, {"t", "To"}, {"v", "Via"}
        };

        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();

        public string this[StandardHeader header]
        {
            get => Get(header.ToString());
            set => Set(header.ToString(), value);
        }

        internal string Get(string name) => GetValues(name).FirstOrDefault();

        internal IEnumerable<string> GetValues(string name)
        {
            name = Normalize(name);
            return _headers.Where(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Value);
        }

        internal void Set(string name, string value)
        {
            name = Normalize(name);
            _headers.RemoveAll(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase));
            if (value != null)
            {
                Add(name, value);
            }
        }

        internal void Add(string name, string value) => _headers.Add(new KeyValuePair<string, string>(Normalize(name), value));

        internal IEnumerable<KeyValuePair<string, string>> All => _headers;

        private static string Normalize(string name) => CompactForms.TryGetValue(name, out var full) ? full : name;
    }

    public class Request
    {
        private string _toTag;

        public SipMethod Method { get; set; }

        /// <summary>Request-URI, e.g. "sip:192.168.1.1".</summary>
        public string Uri { get; set; }

        public ContactInfo From { get; set; }
        public ContactInfo To { get; set; }
        public Contact Contact { get; set; }
        public string CallID { get; internal set; }
        public HeaderCollection Header { get; } = new HeaderCollection();

        /// <summary>Where a received request came from; responses go back there.</summary>
        internal IPEndPoint Source { get; set; }

        internal string MethodName { get; set; }

        /// <summary>One To tag per received request, shared by all its responses.</summary>
        internal string ToTag => _toTag ?? (_toTag = SipText.NewToken());

        internal string Branch => SipText.GetParameter(Header.Get("Via"), "branch");
    }

    public class Response
    {
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }

        /// <summary>The first Contact value; null when the response holds none.</summary>
        public Contact Contact { get; internal set; }

        public HeaderCollection Header { get; } = new HeaderCollection();
    }

    /// <summary>Parsing and writing of the message text.</summary>
    internal static class SipText
    {
        private static readonly Random Random = new Random();
        private static readonly Regex NameAddressRegex = new Regex("^\\s*(?:\"(?<name>[^\"]*)\"|(?<name>[^<\"]*?))\\s*<(?<address>[^>]*)>", RegexOptions.Compiled);

        internal static string NewToken()
        {
            lock (Random)
            {
                return Random.Next().ToString("x8") + Random.Next().ToString("x8");
            }
        }

        /// <summary>Reads "name=value" from the ;-separated parameters after a header value; null when absent.</summary>
        internal static string GetParameter(string headerValue, string name)
        {
            if (headerValue == null)
            {
                return null;
            }

            var match = Regex.Match(headerValue, ";\\s*" + Regex.Escape(name) + "\\s*=\\s*\"?(?<value>[^;,\"\\s]*)", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups["value"].Value : null;
        }

        /// <summary>"Name" &lt;sip:x@y&gt;;tag=z, or a bare URI with parameters.</summary>
        internal static ContactInfo ParseContactInfo(string value)
        {
            if (value == null)
            {
                return null;
            }

            var match = NameAddressRegex.Match(value);
            if (match.Success)
            {
                var name = match.Groups["name"].Value.Trim();
                return new ContactInfo(name.Length == 0 ? null : name, match.Groups["address"].Value);
            }

            return new ContactInfo(null, value.Split(';')[0].Trim());
        }

        internal static string FormatContactInfo(ContactInfo info, string tag = null)
        {
            var text = string.IsNullOrEmpty(info.Name) ? $"<{info.Address}>" : $"\"{info.Name}\" <{info.Address}>";
            return tag == null ? text : text + ";tag=" + tag;
        }

        /// <summary>
        /// The Contact binding with the given address when listed, otherwise the first one; a header
        /// may list several bindings separated by commas.
        /// </summary>
        internal static Contact ParseContact(IEnumerable<string> values, string preferredAddress)
        {
            var contacts = values.SelectMany(value => Regex.Split(value, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)"))
                .Where(value => value.Trim().Length > 0 && value.Trim() != "*")
                .Select(value => new Contact(ParseContactInfo(value).Address, GetParameter(value.Substring(Math.Max(0, value.IndexOf('>'))), "expires")))
                .ToList();
            return contacts.FirstOrDefault(contact => contact.Address == preferredAddress) ?? contacts.FirstOrDefault();
        }

        /// <summary>Parses a datagram into a Request or a Response; null when it is no SIP message.</summary>
        internal static object Parse(byte[] bytes, int length)
        {
            var text = Encoding.UTF8.GetString(bytes, 0, length);
            var headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var lines = (headerEnd < 0 ? text : text.Substring(0, headerEnd)).Split(new[] {"\r\n"}, StringSplitOptions.None);
            var startLine = lines[0].Split(new[] {' '}, 3);
            if (startLine.Length < 3)
            {
                return null;
            }

            HeaderCollection header;
            object message;
            if (startLine[0] == "SIP/2.0")
            {
                if (!int.TryParse(startLine[1], out var statusCode))
                {
                    return null;
                }
                var response = new Response {StatusCode = statusCode, ReasonPhrase = startLine[2]};
                header = response.Header;
                message = response;
            }
            else if (startLine[2] == "SIP/2.0")
            {
                var request = new Request {MethodName = startLine[0], Uri = startLine[1]};
                header = request.Header;
                message = request;
            }
            else
            {
                return null;
            }

            string lastName = null;
            foreach (var line in lines.Skip(1))
            {
                if ((line.StartsWith(" ") || line.StartsWith("\t")) && lastName != null)
                {
                    // A folded line continues the header before it.
                    var values = header.GetValues(lastName).ToList();
                    header.Set(lastName, null);
                    values[values.Count - 1] += " " + line.Trim();
                    values.ForEach(value => header.Add(lastName, value));
                    continue;
                }

                var colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }
                lastName = line.Substring(0, colon).Trim();
                header.Add(lastName, line.Substring(colon + 1).Trim());
            }

            if (message is Request received)
            {
                if (Enum.TryParse(received.MethodName, false, out SipMethod method))
                {
                    received.Method = method;
                }
                received.From = ParseContactInfo(header.Get("From"));
                received.To = ParseContactInfo(header.Get("To"));
                received.CallID = header.Get("Call-ID");
            }
            else
            {
                ((Response)message).Contact = ParseContact(header.GetValues("Contact"), null);
            }
            return message;
        }

        internal static string Write(string startLine, HeaderCollection header)
        {
            var text = new StringBuilder();
            text.Append(startLine).Append("\r\n");
            foreach (var pair in header.All)
            {
                text.Append(pair.Key).Append(": ").Append(pair.Value).Append("\r\n");
            }
            // Every message is written with an empty body, and Parse drops any body it receives.
            // The library itself carries message bodies such as SDP.
            text.Append("Content-Length: 0\r\n\r\n");
            return text.ToString();
        }
    }
}
