/*
 * Holds the fixed names that separate processes must agree on. These are the company/app data
 * folders, the property file name, named mutex names and the per-process IPC channel name. Path
 * helpers only append "Brightvale\Brirarel" to a caller-supplied base folder.
 */
using System.IO;

namespace Brirarel
{
    public static class AppInfo
    {
        public const string AppName = "Brirarel";

        public const string CompanyName = "Brightvale";

        public const string PcPropertyFileName = "pc_property.json";

        /// <summary>
        /// Processes opening a mutex with this name share one lock, and SplashWindow holds it while
        /// reading the property file.
        /// </summary>
        public static string ProgramDataMutexName => "Brightvale.Brirarel.ProgramData-mutex";

        public static string UserDataMutexName => "Brightvale.Brirarel.UserData-mutex";

        public static string CtiConnectMutexName => "Brightvale.Brirarel.CtiConnect-mutex";

        /// <summary>
        /// For example, "C:\ProgramData" gives "C:\ProgramData\Brightvale\Brirarel".
        /// </summary>
        public static string GetProgramDataDir(string programData)
        {
            return Path.Combine(programData, CompanyName, AppName);
        }

        public static string GetUserDataDir(string userData)
        {
            // Same layout as GetProgramDataDir, applied to a per-user base folder.
            return Path.Combine(userData, CompanyName, AppName);
        }

        /// <summary>
        /// One name per process id, e.g. "Brightvale.Brirarel.channel-4312".
        /// </summary>
        public static string GetIpcChannelName(int processId)
        {
            return $"{CompanyName}.{AppName}.channel-{processId}";
        }
    }
}
