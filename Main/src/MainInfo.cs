using System.IO;
using Brirarel;

namespace Main
{
    /// <summary>
    /// Names and folders of the running program. The defaults agree with <see cref="AppInfo"/>, so the launcher
    /// (splash) and Main share the same data folders and mutexes; the CTI connector renames the folder and the
    /// application name before anything reads them.
    /// </summary>
    public static class MainInfo
    {
        public static string AppName { get; set; } = AppInfo.AppName;

        public static string AppFolderName { get; set; } = AppInfo.AppName;

        /// <summary>
        /// True for the full program (not the CTI connector), which keeps the per-PC files.
        /// </summary>
        public static bool IsBrirarel => AppFolderName == AppInfo.AppName;

        public static string ProgramDataMutexName => $"{AppInfo.CompanyName}.{AppFolderName}.ProgramData-mutex";

        public static string UserDataMutexName => $"{AppInfo.CompanyName}.{AppFolderName}.UserData-mutex";

        /// <summary>
        /// The same name in Brirarel and the CTI connector, so that they take turns connecting the same devices.
        /// </summary>
        public static string CtiConnectMutexName => AppInfo.CtiConnectMutexName;

        public static string GetProgramDataDir(string programData)
        {
            return Path.Combine(programData, AppInfo.CompanyName, AppFolderName);
        }

        public static string GetUserDataDir(string userData)
        {
            return Path.Combine(userData, AppInfo.CompanyName, AppFolderName);
        }
    }
}
