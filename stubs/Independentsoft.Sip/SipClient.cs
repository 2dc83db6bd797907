// Stand-in for the Independentsoft.Sip library (not available): a small SIP user agent over UDP.
// It sends requests with retransmission and digest authentication (RFC 2617), and answers the
// requests it receives as its caller asks. Requests are raised on their own thread, so a handler
// that waits never holds up the responses to the client's own requests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Independentsoft.Sip
{
    public class SipClient
    {
        /// <summary>RFC 3261 timer T1, the first retransmission interval.</summary>
        private const int T1 = 500;

        /// <summary>RFC 3261 timer T2, the longest retransmission interval.</summary>
        private const int T2 = 4000;

        /// <summary>RFC 3261 timer F: 64*T1 without a final response is a timeout.</summary>
        private const int TransactionTimeout = 64 * T1;

        private readonly string _host;
        private readonly int _port;
        private readonly string _user;
        private readonly string _password;
        private readonly string _callId = SipText.NewToken();
        private readonly string _fromTag = SipText.NewToken();
        private readonly object _lock = new object();
        private readonly Dictionary<string, Response> _finalResponses = new Dictionary<string, Response>();
        private readonly Dictionary<string, byte[]> _sentResponses = new Dictionary<string, byte[]>();
        private readonly Queue<string> _sentResponseKeys = new Queue<string>();
        private Socket _socket;
        private BlockingCollection<Request> _requests;
        private int _cseq;

        public SipClient(string host, int port, string user, string password)
        {
            _host = host;
            _port = port;
            _user = user;
            _password = password;
        }

        public string UserAgent { get; set; }
        public Logger Logger { get; set; }
        public IPEndPoint LocalIPEndPoint { get; private set; }
        public IPEndPoint RemoteIPEndPoint { get; private set; }

        public event EventHandler<RequestEventArgs> ReceiveRequest;

        /// <summary>
        /// Resolves the server and opens a socket on the local address that routes to it (any free
        /// port).
        /// </summary>
        public void Connect()
        {
            var address = IPAddress.TryParse(_host, out var parsed) ? parsed : Dns.GetHostAddresses(_host).First();
            RemoteIPEndPoint = new IPEndPoint(address, _port);
            IPAddress localAddress;
            using (var probe = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                probe.Connect(RemoteIPEndPoint);
                localAddress = ((IPEndPoint)probe.LocalEndPoint).Address;
            }
            Open(new IPEndPoint(localAddress, 0));

            _requests = new BlockingCollection<Request>();
            var requests = _requests;
            new Thread(() => DispatchRequests(requests)) {IsBackground = true, Name = "SipClient requests"}.Start();
        }

        /// <summary>Moves the socket to the given local end point.</summary>
        public void Bind(IPEndPoint localEndPoint)
        {
            Open(localEndPoint);
        }

        public void Disconnect()
        {
            lock (_lock)
            {
                _socket?.Close();
                _socket = null;
                _requests?.CompleteAdding();
            }
        }

        /// <summary>
        /// Sends the request and waits for its final response. A 401/407 challenge is answered once
        /// with the credentials; the response to that second request is returned as it is.
        /// </summary>
        public RequestResponse SendRequest(Request request)
        {
            var response = Send(request, null);
            if (response.StatusCode == 401 || response.StatusCode == 407)
            {
                var challengeName = response.StatusCode == 401 ? "WWW-Authenticate" : "Proxy-Authenticate";
                var challenge = response.Header.Get(challengeName);
                if (challenge != null && challenge.TrimStart().StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
                {
                    var authorization = GetAuthorization(request, challenge);
                    var name = response.StatusCode == 401 ? "Authorization" : "Proxy-Authorization";
                    response = Send(request, new KeyValuePair<string, string>(name, authorization));
                }
            }

            if (request.Contact != null)
            {
                response.Contact = SipText.ParseContact(response.Header.GetValues("Contact"), request.Contact.Address);
            }
            return new RequestResponse(request, response);
        }

        /// <summary>Answers 200 OK (an ACK gets no answer).</summary>
        public void AcceptRequest(Request request) => SendResponse(request, 200, "OK");

        public void SendResponseTrying(Request request) => SendResponse(request, 100, "Trying");

        public void SendResponseBusyHere(Request request) => SendResponse(request, 486, "Busy Here");

        public void SendResponseRequestTerminated(Request request) => SendResponse(request, 487, "Request Terminated");

        private void Open(IPEndPoint localEndPoint)
        {
            var socket = new Socket(localEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Bind(localEndPoint);
            }
            catch
            {
                socket.Close();
                throw;
            }

            lock (_lock)
            {
                _socket?.Close();
                _socket = socket;
                LocalIPEndPoint = (IPEndPoint)socket.LocalEndPoint;
            }
            new Thread(() => ReceiveLoop(socket)) {IsBackground = true, Name = "SipClient receive"}.Start();
        }

        private Response Send(Request request, KeyValuePair<string, string>? authorization)
        {
            var branch = "z9hG4bK" + SipText.NewToken();
            var cseq = Interlocked.Increment(ref _cseq);
            var method = request.Method.ToString();
            var header = new HeaderCollection();
            header.Add("Via", $"SIP/2.0/UDP {LocalIPEndPoint};branch={branch};rport");
            header.Add("Max-Forwards", "70");
            header.Add("From", SipText.FormatContactInfo(request.From, _fromTag));
            header.Add("To", SipText.FormatContactInfo(request.To));
            header.Add("Call-ID", _callId);
            header.Add("CSeq", $"{cseq} {method}");
            if (request.Contact != null)
            {
                header.Add("Contact", $"<{request.Contact.Address}>");
            }
            foreach (var pair in request.Header.All)
            {
                header.Add(pair.Key, pair.Value);
            }
            if (authorization != null)
            {
                header.Add(authorization.Value.Key, authorization.Value.Value);
            }
            if (!string.IsNullOrEmpty(UserAgent))
            {
                header.Add("User-Agent", UserAgent);
            }
            request.CallID = _callId;
            var bytes = Encoding.UTF8.GetBytes(SipText.Write($"{method} {request.Uri} SIP/2.0", header));

            lock (_lock)
            {
                _finalResponses[branch] = null;
            }
            try
            {
                var waited = 0;
                var interval = T1;
                while (waited < TransactionTimeout)
                {
                    SendBytes(bytes, RemoteIPEndPoint);
                    lock (_lock)
                    {
                        var wait = Math.Min(interval, TransactionTimeout - waited);
                        if (_finalResponses[branch] == null)
                        {
                            Monitor.Wait(_lock, wait);
                        }
                        if (_finalResponses[branch] != null)
                        {
                            return _finalResponses[branch];
                        }
                        waited += wait;
                    }
                    interval = Math.Min(interval * 2, T2);
                }
            }
            finally
            {
                lock (_lock)
                {
                    _finalResponses.Remove(branch);
                }
            }
            throw new TimeoutException($"{method} {request.Uri}: no response from {RemoteIPEndPoint}.");
        }

        private string GetAuthorization(Request request, string challenge)
        {
            var values = Regex.Matches(challenge, "(?<name>\\w+)\\s*=\\s*(?:\"(?<value>[^\"]*)\"|(?<value>[^,\\s]+))")
                .Cast<Match>()
                .GroupBy(match => match.Groups["name"].Value.ToLowerInvariant())
                .ToDictionary(group => group.Key, group => group.First().Groups["value"].Value);
            values.TryGetValue("realm", out var realm);
            values.TryGetValue("nonce", out var nonce);
            values.TryGetValue("opaque", out var opaque);
            values.TryGetValue("qop", out var qop);
            var useQop = qop != null && qop.Split(',').Any(value => value.Trim() == "auth");

            var ha1 = Md5($"{_user}:{realm}:{_password}");
            var ha2 = Md5($"{request.Method}:{request.Uri}");
            var text = new StringBuilder();
            text.Append($"Digest username=\"{_user}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{request.Uri}\", algorithm=MD5");
            if (useQop)
            {
                var cnonce = SipText.NewToken();
                const string nc = "00000001";
                text.Append($", response=\"{Md5($"{ha1}:{nonce}:{nc}:{cnonce}:auth:{ha2}")}\", cnonce=\"{cnonce}\", nc={nc}, qop=auth");
            }
            else
            {
                text.Append($", response=\"{Md5($"{ha1}:{nonce}:{ha2}")}\"");
            }
            if (opaque != null)
            {
                text.Append($", opaque=\"{opaque}\"");
            }
            return text.ToString();
        }

        private static string Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        private void SendResponse(Request request, int statusCode, string reasonPhrase)
        {
            if (request.Method == SipMethod.ACK)
            {
                return;
            }

            var header = new HeaderCollection();
            foreach (var via in request.Header.GetValues("Via"))
            {
                header.Add("Via", via);
            }
            header.Add("From", request.Header.Get("From"));
            var to = request.Header.Get("To");
            header.Add("To", statusCode == 100 || SipText.GetParameter(to, "tag") != null ? to : to + ";tag=" + request.ToTag);
            header.Add("Call-ID", request.CallID);
            header.Add("CSeq", request.Header.Get("CSeq"));
            if (!string.IsNullOrEmpty(UserAgent))
            {
                header.Add("Server", UserAgent);
            }
            var bytes = Encoding.UTF8.GetBytes(SipText.Write($"SIP/2.0 {statusCode} {reasonPhrase}", header));
            lock (_lock)
            {
                // The last response is kept, so a retransmitted request gets it again.
                Remember(request.Branch + " " + request.MethodName, bytes);
            }
            SendBytes(bytes, request.Source);
        }

        private void SendBytes(byte[] bytes, IPEndPoint remote)
        {
            Socket socket;
            lock (_lock)
            {
                socket = _socket;
            }
            if (socket == null)
            {
                throw new InvalidOperationException("not connected.");
            }
            Logger?.Write(Encoding.UTF8.GetString(bytes));
            socket.SendTo(bytes, remote);
        }

        private void ReceiveLoop(Socket socket)
        {
            var buffer = new byte[65536];
            while (true)
            {
                EndPoint remote = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int length;
                try
                {
                    length = socket.ReceiveFrom(buffer, ref remote);
                }
                catch (SocketException)
                {
                    // An ICMP "port unreachable" shows here on some systems; the socket stays usable.
                    if (IsCurrent(socket))
                    {
                        continue;
                    }
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                Logger?.Write(Encoding.UTF8.GetString(buffer, 0, length));
                var message = SipText.Parse(buffer, length);
                if (message is Response response)
                {
                    OnResponse(response);
                }
                else if (message is Request request)
                {
                    request.Source = (IPEndPoint)remote;
                    OnRequest(request);
                }
            }
        }

        private bool IsCurrent(Socket socket)
        {
            lock (_lock)
            {
                return _socket == socket;
            }
        }

        private void OnResponse(Response response)
        {
            if (response.StatusCode < 200)
            {
                return;
            }

            var branch = SipText.GetParameter(response.Header.Get("Via"), "branch");
            lock (_lock)
            {
                if (branch != null && _finalResponses.ContainsKey(branch) && _finalResponses[branch] == null)
                {
                    _finalResponses[branch] = response;
                    Monitor.PulseAll(_lock);
                }
            }
        }

        /// <summary>Remembers the last response to a request (null: not answered yet); the oldest are forgotten.</summary>
        private void Remember(string key, byte[] bytes)
        {
            if (!_sentResponses.ContainsKey(key))
            {
                _sentResponseKeys.Enqueue(key);
                if (_sentResponseKeys.Count > 64)
                {
                    _sentResponses.Remove(_sentResponseKeys.Dequeue());
                }
            }
            _sentResponses[key] = bytes;
        }

        private void OnRequest(Request request)
        {
            // A retransmitted request is not raised again: it gets the last response, if any.
            var key = request.Branch + " " + request.MethodName;
            byte[] sent;
            BlockingCollection<Request> requests;
            lock (_lock)
            {
                var isRetransmission = _sentResponses.TryGetValue(key, out sent);
                if (!isRetransmission)
                {
                    Remember(key, null);
                }
                requests = _requests;
                if (isRetransmission && sent == null)
                {
                    return;
                }
            }
            if (sent != null)
            {
                SendBytes(sent, request.Source);
                return;
            }

            if (!Enum.TryParse(request.MethodName, false, out SipMethod _))
            {
                SendResponse(request, 501, "Not Implemented");
                return;
            }

            try
            {
                requests?.Add(request);
            }
            catch (InvalidOperationException)
            {
                // Disconnected.
            }
        }

        private void DispatchRequests(BlockingCollection<Request> requests)
        {
            foreach (var request in requests.GetConsumingEnumerable())
            {
                ReceiveRequest?.Invoke(this, new RequestEventArgs(request));
            }
        }
    }
}
