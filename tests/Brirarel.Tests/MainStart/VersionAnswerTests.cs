using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using CommonData;
using Main.Net;
using WebApiCommon.VerInfo;
using Xunit;

namespace Brirarel.Tests.MainStart
{
    /// <summary>
    /// How the start's version check (VersionUpdater.CreateInstance) gets its answer: NetHelper's GET of
    /// "api/version/..." at AppSetting.VerInfoUrl. Its public HttpGet first reads AppData.GetPcConfig, and AppData
    /// binds Main.App (WPF), which Mono cannot load, so the private request step is called directly.
    /// </summary>
    public class VersionAnswerTests
    {
        private static PackageInfo Get(string url) =>
            ((Task<PackageInfo>)typeof(NetHelper)
                .GetMethod("HttpGetAsyncInternal", BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(typeof(PackageInfo))
                .Invoke(null, new object[] {new Uri(url), true})).Result;

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void NoServerGivesNoAnswerAndAnErrorStatusIsNoAnswer()
        {
            var port = FreePort();
            // Nothing listens: the check ends with no updater instead of an exception.
            Assert.Null(Get($"http://127.0.0.1:{port}/api/version/x"));

            using (var server = new HttpListener())
            {
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                var serving = Task.Run(() =>
                {
                    for (var i = 0; i < 2; i++)
                    {
                        var context = server.GetContext();
                        // The same answer under an error status must not count.
                        if (context.Request.Url.AbsolutePath.EndsWith("/missing"))
                        {
                            context.Response.StatusCode = 500;
                        }
                        var body = Encoding.UTF8.GetBytes(
                            "{\"Ver\":\"8.1.0\",\"AcceptVer\":\"8.0.0\",\"Url\":\"http://127.0.0.1/setup.exe\"}");
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });

                Assert.Null(Get($"http://127.0.0.1:{port}/missing"));

                var package = Get($"http://127.0.0.1:{port}/api/version/x");
                Assert.True(package.IsValid());
                // What CanUpdate then compares against the running 8.0.1.
                Assert.True(new VersionInfo(8, 0, 1).IsLessThan(VersionInfo.Parse(package.Ver)));
                Assert.True(new VersionInfo(8, 0, 1).IsGreaterThan(VersionInfo.Parse(package.AcceptVer)));
                Assert.True(serving.Wait(5000));
            }
        }
    }
}
