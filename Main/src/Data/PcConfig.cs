using System;
using CommonData;

namespace Main.Data
{
    /// <summary>
    /// ProgramData\pc_config.json: when the version was last checked, the version the user chose to skip, and
    /// whether web requests go around the proxy.
    /// </summary>
    public class PcConfig
    {
        public DateTime LastVerCheckDateTime { get; set; }

        public bool BypassProxy { get; set; }

        public string SkipVer { get; set; }

        public VersionInfo GetSkipVer()
        {
            return VersionInfo.Parse(SkipVer);
        }

        public void SetSkipVer(VersionInfo ver)
        {
            SkipVer = ver?.ToString();
        }
    }
}
