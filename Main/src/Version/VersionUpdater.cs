/*
 * Checks a version-info web API for the latest package and, if the user agrees, downloads it and
 * starts a separate updater program. CreateInstance queries the API and returns null when no
 * package info arrives. CanUpdate compares the running version with the latest and accepted
 * versions, and ShouldUpdate asks the user. StartUpdate prepares a temp folder under the user data
 * directory holding a copy of the updater, downloads the package there, writes a JSON command file
 * and launches the copy. If any of these steps fails, the temp folder is deleted.
 */
namespace Main.Version
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using CommonData;
    using DataStructure.Config;
    using FreeFitUpdater;
    using Main.Data;
    using Main.Data.Sub;
    using Main.Net;
    using UtilitiesLib.Basic;
    using UtilitiesLib.IO;
    using UtilitiesLib.Log;
    using UtilitiesLib.Net;
    using WebApiCommon.VerInfo;

    public class VersionUpdater
    {
        private static readonly bool UseHttpPost = false;
        private const string UpdaterName = "FreeFitUpdater.exe";
        private const string UpdaterTempName = "update";

        private static readonly Logger Log = Logger.Get(nameof(VersionUpdater));

        private static readonly string Caption = MainInfo.AppName + " のアップデート";

        private readonly NetHelper _netHelper;
        private readonly VersionInfo _latestVersion;
        private readonly VersionInfo _acceptVersion;
        private readonly Uri _packageUri;

        public VersionInfo LatestVersion => this._latestVersion;

        public static VersionUpdater CreateInstance(Restriction restriction, string verInfoUrl)
        {
            // The trailing slash keeps the base address and the "api/version/" path from running
            // together.
            if (!verInfoUrl.EndsWith("/"))
            {
                verInfoUrl += "/";
            }
            // In GET mode, the encoded client summary becomes the last path segment of the
            // request.
            var uri = new Uri(verInfoUrl + "api/version/" +
                              (UseHttpPost ? "get" : GetClientInfoSimple(restriction).Encode(true)));

            var netHelper = new NetHelper();

            var clientInfo = AppData.GetClientInfo();

            PackageInfo package;
            if (UseHttpPost)
            {
                package = netHelper.HttpPost<PackageInfo, ClientInfo>(uri, clientInfo);
            }
            else
            {
                package = netHelper.HttpGet<PackageInfo>(uri);
            }

            // No package info means the check failed; nothing is saved, and VersionWindow treats
            // null as an unknown latest version.
            if (package == null)
            {
                return null;
            }

            // Client info and news are saved only after a successful response.
            AppData.SaveMData(clientInfo);
            AppData.SaveNewsInfo(package.News);

            var packageUri = new Uri(package.Url);
            var latestVersion = VersionInfo.Parse(package.Ver);
            var acceptVersion = VersionInfo.Parse(package.AcceptVer);

            return new VersionUpdater(netHelper, latestVersion, acceptVersion, packageUri);
        }

        private static ClientInfoSimple GetClientInfoSimple(Restriction restriction)
        {
            var sdata = AppData.GetSData();

            // Summary sent with the request; IsPro is null when restriction is null, and usage
            // hours use Math.Round's default to-even rounding, so 12.5 becomes 12.
            var result = new ClientInfoSimple
            {
                PcIdCode = AppData.PcId.Code,
                Version = AppData.ProductVersion.ToString(),
                CtiMonthCount = sdata.Cm,
                TableCount = sdata.Dt,
                RecordTotalCount = sdata.Dr,
                IsShareDb = sdata.Dsh,
                IsPro = restriction?.IsPro,
                UsageHours = (int)Math.Round(sdata.Rt.TotalHours),
                SourceId = AppData.GetSourceId(),
                OutputCount = sdata.Oc
            };

            sdata.SetCtiDeviceCount(result);

            result.SetCurrentOsVer();

            return result;
        }

        private VersionUpdater(
            NetHelper netHelper, VersionInfo latestVersion, VersionInfo acceptVersion, Uri packageUri)
        {
            this._netHelper = netHelper;
            this._latestVersion = latestVersion;
            this._acceptVersion = acceptVersion;
            this._packageUri = packageUri;
        }

        public bool CanUpdate(bool lazy = false)
        {
            var current = AppData.ProductVersion;

            // Lazy mode first gives up when the running version is at or above the accepted
            // version; for example, running 2.1 with 2.0 accepted returns false even if 2.3 is the
            // latest.
            if (lazy && this._acceptVersion != null)
            {
                if (current.Equals(this._acceptVersion) || current.IsGreaterThan(this._acceptVersion))
                {
                    return false;
                }
            }

            // A running version that is not older than the latest leaves nothing to install.
            if (!current.IsLessThan(this._latestVersion))
            {
                // 最新のバージョン
                return false;
            }

            if (!lazy)
            {
                return true;
            }

            var skipVer = AppData.GetPcConfig().GetSkipVer();

            // A skipped version blocks the update only while it is not older than the latest:
            // skipping 2.3 with 2.3 latest gives false, while 2.4 latest gives true.
            return skipVer == null || skipVer.IsLessThan(this._latestVersion);
        }

        public bool ShouldUpdate(bool isDownloadOnly, BrowserAccess browserAccess)
        {
            // isDownloadOnly changes only the wording of the question.
            var type = isDownloadOnly ? "ダウンロードしますか？" : "アップデートしますか？";

            var msg = $"新しいバージョンがあります。{type}\n" +
                      $"　現在のバージョン：{AppData.ProductVersion}\n" +
                      $"　最新のバージョン：{this._latestVersion}";

            var window = new VerUpConfirmWindow(msg, Caption, this._latestVersion, browserAccess)
            {
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen
            };

            window.ShowDialog();

            // IsYes stays false after No, Skip, closing the window or the automatic hide.
            return window.IsYes;
        }

        public bool StartUpdate()
        {
            var tempPath = Path.Combine(AppData.UserDataDir, UpdaterTempName);

            var result = this.StartUpdateInternal(tempPath);

            // Any failure removes the temp folder, ignoring delete errors so that false is still
            // returned.
            if (!result)
            {
                try
                {
                    FileUtility.Delete(tempPath);
                }
                catch (Exception)
                {
                    // Ignore
                }
            }

            return result;
        }

        private bool StartUpdateInternal(string tempPath)
        {
            var version = this._latestVersion.ToString();

            var url = this._packageUri.AbsoluteUri;
            // The package file name is the last segment of the URI; for example, a URI ending in
            // /app-2.3.zip gives app-2.3.zip.
            var name = url.Substring(url.LastIndexOf('/') + 1);

            var oldUpdaterPath = Path.Combine(AppData.AppDir, UpdaterName);
            var newUpdaterPath = Path.Combine(tempPath, UpdaterName);
            var tempUpdPath = Path.Combine(tempPath, name);

            try
            {
                // Clears and recreates the temp folder so nothing from an earlier run remains,
                // then copies the updater there so it is started from the copy and not from the
                // application folder.
                FileUtility.Delete(tempPath);
                Directory.CreateDirectory(tempPath);

                File.Copy(oldUpdaterPath, newUpdaterPath);
            }
            catch (Exception)
            {
                MessageBox.Show("アップデートの準備に失敗しました。", Caption);
                return false;
            }

            var window = new PackageDownloadWindow(this._netHelper, this._packageUri, tempUpdPath, Caption);
            window.ShowDialog();
            // On a cancelled or failed download, StartUpdate deletes the temp folder.
            if (!window.IsSuccess)
            {
                return false;
            }

            var cmdPath = Path.Combine(tempPath, "UpdaterCommand.json");

            // Written beside the copied updater, this file tells it the old application path, the
            // version, the package location, to restart, and the startup file to reopen.
            var obj = new UpdaterCommand
            {
                OldAppPath = AppData.AppPath,
                Ver = version,
                PackagePath = tempUpdPath,
                Restart = true,
                RestartDataPath = AppData.ArgStartUpFilePath
            };

            var saveResult = JsonUtility.SaveObject(obj, cmdPath, false);
            if (!saveResult)
            {
                MessageBox.Show("アップデート指示ファイルが作成できません。", Caption);
                return false;
            }

            try
            {
                // Only Win32Exception is caught; returning true keeps the temp folder in place for
                // the running updater.
                Process.Start(newUpdaterPath);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                MessageBox.Show("アップデータの実行に失敗しました。", Caption);
                return false;
            }

            return true;
        }
    }
}
