using System;
using System.IO;
using Main.Data;
using UtilitiesLib.Basic;
using Xunit;

namespace Brirarel.Tests.MainStart
{
    /// <summary>
    /// The "/app:&lt;xml&gt;" setting file, read as AppData.GetAppSetting reads it (XmlUtility, then SetFilePath).
    /// </summary>
    public class AppSettingTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temporary folder, so tests running side by side never
        /// share an app.xml.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "brirarel-appsetting-" + Guid.NewGuid().ToString("N"));

        public AppSettingTests() => Directory.CreateDirectory(_dir);

        /// <summary>
        /// The delete is recursive, so files written by the test go with the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void LoadsNamedSettingAndKeepsTheShareServerItIsGiven()
        {
            var path = Path.Combine(_dir, "app.xml");
            File.WriteAllText(path,
                "<?xml version=\"1.0\"?>\n<AppSetting>\n" +
                "  <SettingName>test</SettingName>\n" +
                "  <VerInfoUrl>http://127.0.0.1:9/</VerInfoUrl>\n" +
                "  <SkipVerCheck>true</SkipVerCheck>\n" +
                "  <HikariRouterIp>127.0.0.1</HikariRouterIp>\n" +
                "</AppSetting>\n");

            var setting = XmlUtility.LoadObject<AppSetting>(path);
            // The file path is set before SetShareSpaceDbUrl because the reload below reads the
            // share URL back from this same file.
            setting.SetFilePath(path);

            Assert.Equal("http://127.0.0.1:9/", setting.VerInfoUrl);
            Assert.True(setting.SkipVerCheck);
            Assert.Equal("127.0.0.1", setting.HikariRouterIp);
            Assert.Equal("pc_property.json-test", setting.AddSettingSuffix("pc_property.json"));
            Assert.Equal("test", setting.GetSubTitle());
            // Values the file does not give keep their defaults.
            Assert.True(new Uri(setting.GetLicenseApiUrl()).IsLoopback);
            // Until the licence server names a share-space server, there is no share API address.
            Assert.Null(setting.GetShareDbApiUrl());

            setting.SetShareSpaceDbUrl("http://127.0.0.1:9/share");

            var reloaded = XmlUtility.LoadObject<AppSetting>(path);
            Assert.Equal("http://127.0.0.1:9/share/api/sharedb/", reloaded.GetShareDbApiUrl());
            Assert.Equal("http://127.0.0.1:9/share/api/sharespace/", reloaded.GetShareSpaceApiUrl());
        }
    }
}
