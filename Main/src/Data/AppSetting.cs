using System;
using System.Threading;
using System.Xml.Serialization;
using UtilitiesLib;
using UtilitiesLib.Basic;

namespace Main.Data
{
    /// <summary>
    /// Settings of one installation, read from the XML file given with "/app:&lt;path&gt;" (defaults otherwise):
    /// the web API addresses, the version check, and folders. A named setting (SettingName) keeps its own copy of
    /// the per-PC files through <see cref="AddSettingSuffix"/>. The default addresses point at this machine.
    /// </summary>
    public class AppSetting
    {
        public const string DefaultApiBaseUrl = "http://127.0.0.1:8080/";

        /// <summary>Name of the setting; empty for the default setting.</summary>
        public string SettingName { get; set; }

        /// <summary>Shown in the main window's title in brackets.</summary>
        public string SubTitle { get; set; }

        /// <summary>Base address of the version information API ("{VerInfoUrl}api/version/...").</summary>
        public string VerInfoUrl { get; set; } = DefaultApiBaseUrl;

        public bool SkipVerCheck { get; set; }

        public string LicenseApiUrl { get; set; } = DefaultApiBaseUrl + "api/license/";

        public string HelpApiUrl { get; set; } = DefaultApiBaseUrl + "api/help/";

        public string CtiActivationApiUrl { get; set; } = DefaultApiBaseUrl + "api/cti/";

        /// <summary>Base address of the share-space server; given by the licence server when empty.</summary>
        public string ShareSpaceDbUrl { get; set; }

        /// <summary>Folder of the per-user data; the standard folder when empty.</summary>
        public string UserDataDir { get; set; }

        /// <summary>Default folder of new databases; the standard folder when empty.</summary>
        public string DocumentsDir { get; set; }

        /// <summary>Address of the router used by the Hikari CTI device; the device's default when empty.</summary>
        public string HikariRouterIp { get; set; }

        private string _filePath;
        private readonly SemaphoreSlim _blockSemaphore = new SemaphoreSlim(1, 1);

        public void SetFilePath(string path)
        {
            _filePath = path;
        }

        public string GetSubTitle()
        {
            return string.IsNullOrEmpty(SubTitle) ? SettingName : SubTitle;
        }

        /// <summary>
        /// "pc_property.json" gives "pc_property.json" for the default setting and "pc_property.json-test" for the
        /// setting named "test".
        /// </summary>
        public string AddSettingSuffix(string name)
        {
            return string.IsNullOrEmpty(SettingName) ? name : name + "-" + SettingName;
        }

        public string GetUserDataDir() => EmptyToNull(UserDataDir);

        public string GetDocumentsDir() => EmptyToNull(DocumentsDir);

        public string GetLicenseApiUrl() => EmptyToNull(LicenseApiUrl);

        public string GetHelpApiUrl() => EmptyToNull(HelpApiUrl);

        public string GetCtiActivationApiUrl() => EmptyToNull(CtiActivationApiUrl);

        public string GetShareDbApiUrl() => GetShareSpaceDbApiUrl("api/sharedb/");

        public string GetShareSpaceApiUrl() => GetShareSpaceDbApiUrl("api/sharespace/");

        private string GetShareSpaceDbApiUrl(string api)
        {
            var url = EmptyToNull(ShareSpaceDbUrl);
            if (url == null)
                return null;

            return url.EndsWith("/") ? url + api : url + "/" + api;
        }

        /// <summary>
        /// Keeps the share-space server address, and writes it into the setting file when one was loaded.
        /// </summary>
        public void SetShareSpaceDbUrl(string url)
        {
            ShareSpaceDbUrl = url;
            if (!string.IsNullOrEmpty(_filePath))
                XmlUtility.SaveObject(this, _filePath);
        }

        /// <summary>
        /// One caller at a time (also across awaits) until the result is disposed.
        /// </summary>
        public IDisposable Block()
        {
            _blockSemaphore.Wait();
            return new Disposer(() => _blockSemaphore.Release());
        }

        private static string EmptyToNull(string value) => string.IsNullOrEmpty(value) ? null : value;
    }
}
