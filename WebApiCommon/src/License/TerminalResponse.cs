/*
 * Terminal details with owner, licenses and options; counts non-empty licenses, supplies a log
 * form, and can cut the license list down to this terminal's own entry.
 */
using CommonData;
using System;
using System.Linq;
using UtilitiesLib.Basic;

namespace WebApiCommon.License
{
    public class TerminalResponse : WebApiResponse, ILogInstanceGettable
    {
        public TerminalId TerminalId { get; set; }

        //バックアップファイルの保存時、復元時の認証に使用する
        public long[] TerminalPass { get; set; }

        public string TerminalName { get; set; }
        
        public LicenseId LicenseId { get; set; }

        public OwnerId OwnerId { get; set; }

        public string OwnerName { get; set; }

        public string OwnerEmail { get; set; }

        public bool IsAdminModeProtected { get; set; }

        public string NewLicenseToken { get; set; }

        public LicenseResult[] Licenses { get; set; }

        public OptionResult[] Options { get; set; }

        public string Url { get; set; }

        public int GetLicenseCount()
        {
            if (this.Licenses == null) { return 0; }
            // Null entries and entries whose License is empty are not counted.
            return Licenses.Count(l => (l != null) && !l.License.IsEmpty);
        }

        public WebApiResponse GetLogInstance()
        {
            return GetLogInstance<TerminalResponseLog>();
        }

        public void RemoveLicenseInfo()
        {
            // Keeps only the first license held by this terminal and replaces its name with a
            // message telling the user the app version is too old to show it; with no such entry
            // Licenses becomes null, and Options is cleared in both cases.
            LicenseResult licenseResult =
                this.Licenses?.FirstOrDefault(l => l != null && l.Terminal == this.TerminalId);

            if (licenseResult != null)
            {
                licenseResult.TerminalName =
                    "バージョンが古いため表示出来ません。アプリをバージョンアップして下さい。";
            }

            this.Licenses = (licenseResult != null) ? new LicenseResult[] { licenseResult } : null;
            this.Options = null;
        }
    }

}
