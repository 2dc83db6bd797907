using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Cti;
using Cti.Sip;
using Xunit;

namespace Brirarel.Tests.Cti
{
    public class SipCtiTests
    {
        [Fact]
        public void IncomingCallIsReportedAndRefused()
        {
            using var peer = new SipTestPeer("secret");
            using var cti = SipCtiManager.GetInstance().CreateCti(CtiType.Hikari);
            var called = new BlockingCollection<TelInfo>();
            cti.TelCalled += (sender, host, telInfo) => called.Add(telInfo);

            // Start returns null on success. It has registered by now, so the peer knows the
            // client's address for SendToClient.
            Assert.Null(cti.Start(peer.CreateSipInfo("secret")));
            Assert.True(cti.IsOpened);

            peer.SendToClient("INVITE", "1 INVITE");
            Assert.True(called.TryTake(out var info, 5000));
            Assert.Equal("0312345678", info.TelNo);
            Assert.True(info.IsNormalCall);
            // The client answers 100 Trying and then 486 Busy Here. It reports the call but never
            // takes it.
            Assert.StartsWith("SIP/2.0 100 ", peer.Next());
            Assert.StartsWith("SIP/2.0 486 ", peer.Next());

            peer.SendToClient("CANCEL", "1 CANCEL");
            // Over UDP the 200 for CANCEL and the 487 for the INVITE may come in either order, so
            // both are taken before checking.
            var answers = new[] {peer.Next(), peer.Next()};
            Assert.Contains(answers, text => text.StartsWith("SIP/2.0 200 ") && text.Contains("CSeq: 1 CANCEL"));
            Assert.Contains(answers, text => text.StartsWith("SIP/2.0 487 ") && text.Contains("CSeq: 1 INVITE"));

            // Stop unregisters by sending a REGISTER with Expires 0. The pattern allows a trailing
            // \r because Multiline $ only stops before \n.
            Assert.True(cti.Stop(false));
            Assert.Contains(peer.Registers, text => Regex.IsMatch(text, @"^Expires: 0\r?$", RegexOptions.Multiline));
        }

        [Fact]
        public void RefusedRegistrationGivesTheMessage()
        {
            using var peer = new SipTestPeer("secret");
            using var cti = SipCtiManager.GetInstance().CreateCti(CtiType.Hikari);

            var error = cti.Start(peer.CreateSipInfo("wrong"));

            Assert.Equal("ユーザIDまたはパスワードが違います。", error.Message);
            Assert.False(cti.IsOpened);
        }

        [Fact]
        public void StartCanBeRetriedAfterARefusedRegistration()
        {
            using var peer = new SipTestPeer("secret");
            using var cti = SipCtiManager.GetInstance().CreateCti(CtiType.Hikari);
            // A refused registration must leave the client able to start again.
            Assert.NotNull(cti.Start(peer.CreateSipInfo("wrong")));

            Assert.Null(cti.Start(peer.CreateSipInfo("secret")));
            Assert.True(cti.IsOpened);
        }

        /// <summary>
        /// A SIP server on 127.0.0.1: REGISTER gets 401 with a digest challenge, then 200 when the
        /// digest matches its password. Every other message is kept for the test.
        /// </summary>
        private sealed class SipTestPeer : IDisposable
        {
            /// <summary>
            /// Realm and nonce are fixed, so the expected digest depends only on what the client
            /// sends.
            /// </summary>
            private const string Realm = "test";
            private const string Nonce = "4f1c2a";
            /// <summary>
            /// Port 0 lets the system pick a free port. CreateSipInfo reads back the one it got.
            /// </summary>
            private readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            private readonly BlockingCollection<string> _received = new BlockingCollection<string>();
            private readonly string _password;
            /// <summary>
            /// Set by the receive loop from the source of each REGISTER. SendToClient and Send need
            /// it set first.
            /// </summary>
            private IPEndPoint _client;

            public SipTestPeer(string password)
            {
                _password = password;
                Task.Run(Serve);
            }

            public ConcurrentQueue<string> Registers { get; } = new ConcurrentQueue<string>();

            public SipInfo CreateSipInfo(string password) => new SipInfo
            {
                CtiType = CtiType.Hikari,
                Host = "127.0.0.1",
                SipPort = ((IPEndPoint)_udp.Client.LocalEndPoint).Port.ToString(),
                UserName = "3",
                AuthorizationUser = "user3",
                Password = password,
                DoNotUse5060ClientPort = true
            };

            /// <summary>
            /// Gives "" after 5 seconds instead of throwing, so a missing message fails the
            /// assertion that follows.
            /// </summary>
            public string Next() => _received.TryTake(out var text, 5000) ? text : "";

            public void SendToClient(string method, string cseq)
            {
                // Call-ID, tags and branch are fixed, so the CANCEL names the same call as the
                // INVITE, both with CSeq number 1.
                Send($"{method} sip:3@{_client} SIP/2.0\r\n" +
                     $"Via: SIP/2.0/UDP {_udp.Client.LocalEndPoint};branch=z9hG4bKcall1\r\n" +
                     "From: \"Caller\" <sip:0312345678@127.0.0.1>;tag=peer1\r\n" +
                     "To: <sip:3@127.0.0.1>\r\n" +
                     "Call-ID: call1@127.0.0.1\r\n" +
                     $"CSeq: {cseq}\r\nContent-Length: 0\r\n\r\n");
            }

            private void Send(string text)
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                _udp.Send(bytes, bytes.Length, _client);
            }

            private void Serve()
            {
                try
                {
                    while (true)
                    {
                        var remote = new IPEndPoint(IPAddress.Any, 0);
                        var text = Encoding.UTF8.GetString(_udp.Receive(ref remote));
                        // The client's answers are queued for Next. REGISTER is answered here and
                        // never queued.
                        if (!text.StartsWith("REGISTER "))
                        {
                            _received.Add(text);
                            continue;
                        }

                        _client = remote;
                        Registers.Enqueue(text);
                        Send(AnswerRegister(text));
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                catch (SocketException)
                {
                }
            }

            private string AnswerRegister(string request)
            {
                var answer = new StringBuilder();
                // These headers are echoed from the request so the client can match the answer to
                // it.
                foreach (var name in new[] {"Via", "From", "To", "Call-ID", "CSeq"})
                {
                    answer.Append($"{name}: {Header(request, name)}\r\n");
                }

                var authorization = Header(request, "Authorization");
                // A first REGISTER carries no Authorization and gets the 401 challenge. The client
                // is expected to retry with a digest.
                if (authorization == null || !IsDigestValid(authorization))
                {
                    return $"SIP/2.0 401 Unauthorized\r\n{answer}" +
                           $"WWW-Authenticate: Digest realm=\"{Realm}\", nonce=\"{Nonce}\", qop=\"auth\", algorithm=MD5\r\n" +
                           "Content-Length: 0\r\n\r\n";
                }

                // Expires 0 is an unregister, so no Contact binding is returned.
                if (Header(request, "Expires") != "0")
                {
                    answer.Append($"Contact: {Header(request, "Contact")};expires=600\r\n");
                }
                return $"SIP/2.0 200 OK\r\n{answer}Content-Length: 0\r\n\r\n";
            }

            private bool IsDigestValid(string authorization)
            {
                // Values may be quoted or not (nc is sent bare). A missing parameter gives "".
                string Param(string name) => Regex.Match(authorization, name + "=\"?(?<v>[^\",]*)").Groups["v"].Value;
                var ha1 = Md5($"{Param("username")}:{Realm}:{_password}");
                var ha2 = Md5($"REGISTER:{Param("uri")}");
                // Digest with qop=auth: MD5(HA1:nonce:nc:cnonce:auth:HA2), where HA1 =
                // MD5(user:realm:password) and HA2 = MD5(method:uri).
                var expected = Md5($"{ha1}:{Nonce}:{Param("nc")}:{Param("cnonce")}:auth:{ha2}");
                // The digest user must be AuthorizationUser ("user3"), not UserName ("3").
                return Param("username") == "user3" && Param("response") == expected;
            }

            private static string Md5(string text)
            {
                using var md5 = MD5.Create();
                // Lowercase hex, as the digest response is compared as text.
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }

            private static string Header(string message, string name)
            {
                // Anchored at line start, so only a header of exactly this name matches. The first
                // match wins.
                var match = Regex.Match(message, "^" + name + @":\s*(?<v>[^\r\n]*)", RegexOptions.Multiline);
                return match.Success ? match.Groups["v"].Value : null;
            }

            public void Dispose()
            {
                _udp.Close();
            }
        }
    }
}
