/*
 * Holds process-wide state for the application: it works out the program, user, cache and temp
 * directories, parses the command line, loads the XML application setting, and then reads and
 * writes a set of small data files under those directories. The static constructor runs
 * ParseCommandLineArgs, GetAppSetting, SetAppDir and SetAppSetting in that order, and each step
 * relies on paths or values set by the one before. Machine-wide files are guarded by
 * ProgramDataMutex and per-user files by UserDataMutex. LoadJson and UpdateJson handle the JSON
 * files, while ReadData, LoadData and SaveData handle the files written through NetSerialize.
 * Several getters cache their last result in static fields that the matching update methods
 * refresh.
 */
using UtilitiesLib;
using Main.DbCreation;
using Main.DbShare;
using Main.Resident;
using System;
using System.Collections.Generic;
using System.IO;
using UtilitiesLib.Basic;
using UtilitiesLib.Threading;
using UtilitiesLib.IO;
using System.Windows;
using System.Windows.Forms;
using Main.Data.Sub;
using Main.DbShare.UserControl;
using Main.FileExchange.TableMaking;
using UiSupporting.UiUtilities;
using UtilitiesLib.Log;
using WebApiCommon.Contract;
using WebApiCommon.License;
using WebApiCommon.News;
using WebApiCommon.VerInfo;
using CommonData;

namespace Main.Data
{
    public static class AppData
    {
        /// <summary>
        /// Must be set before GetClientInfo is called, because that method calls ToString on it.
        /// </summary>
        public static VersionInfo ProductVersion { get; set; }

        public static DateTime StartupTime { get; }

        public static string AppPath { get; }
        public static string AppDir { get; }
        public static string ContentsDir { get; }
        /// <summary>
        /// Set by SetAppDir, and stays null if the static constructor returned early for a version
        /// request.
        /// </summary>
        public static string ProgramDataDir { get; private set; }
        public static MutexHelper ProgramDataMutex { get; }
        public static string UserDataDir { get; private set; }
        public static MutexHelper UserDataMutex { get; }
        public static string CacheDir { get; private set; }
        public static TempDirInfo TempDirInfo { get; }
        public static PcId PcId { get; private set; }

        /// <summary>
        /// Set by the exact argument /ver, as VersionOutPath is by /out:. Either one makes the
        /// static constructor return right after parsing.
        /// </summary>
        public static bool IsVersion { get; private set; }
        /// <summary>
        /// Set only by the exact argument /resident.
        /// </summary>
        public static bool ResidentRequest { get; private set; }
        public static string VersionOutPath { get; private set; }

        /// <summary>
        /// Holds the full path from /app:, or null when the option is absent, in which case
        /// GetAppSetting returns a default AppSetting.
        /// </summary>
        public static string AppSettingPath { get; private set; }

        /// <summary>
        /// Paths of the data files. _termDataPath and _pcPropertyPath are set in SetAppSetting and
        /// the rest in SetAppDir; those others stay null when SetAppDir is given a false flag.
        /// </summary>
        private static string _termDataPath;
        private static string _mDataPath;
        private static string _sDataPath;
        /// <summary>
        /// Oldest location of the SData file, read only as the last fallback and never written.
        /// </summary>
        private static string _sDataPathOld;
        private static string _pcPropertyPath;
        private static string _pcConfigPath;
        private static string _pcTokenPath;
        private static string _contractDllBinPath;
        private static string _userProfilePath;
        private static string _newsInfoPath;
        private static string _newsUserInfoPath;
        private static string _appActionPath;

        /// <summary>
        /// Start of the run time not yet added to SData. SetStartUp resets it, and it moves forward
        /// after each SaveEndAppData.
        /// </summary>
        private static DateTime _resetTime;

        /// <summary>
        /// File extensions that SetArgStartUpFilePath uses to route a command-line path.
        /// </summary>
        public const string DbFileExt = ".ffdb";
        public const string PackFileExt = ".ffpd";
        public const string SubFolderSuffix = "_files";
        /// <summary>
        /// Filled by SetArgStartUpFilePath for a share path or a path ending in DbFileExt.
        /// </summary>
        public static string ArgStartUpFilePath { get; internal set; }
        /// <summary>
        /// ArgPackFilePath and ArgDbMakingFilePath are filled the same way, for pack files and for
        /// files that TableMakingController accepts.
        /// </summary>
        public static string ArgPackFilePath { get; private set; }
        public static string ArgDbMakingFilePath { get; private set; }

        /// <summary>
        /// ParseCommandLineArgs defers the path here, and SetAppDir runs it once after the
        /// directories exist. Only the last plain argument is kept, because each one replaces this
        /// delegate.
        /// </summary>
        private static Action _setArgStartUpFilePathAction;

        public const string OptionArgVer = "/ver";
        public const string OptionArgVerOut = "/out:";
        public const string OptionArgDemo = "/demo:";
        public const string OptionArgAppSetting = "/app:";
        public const string OptionArgCustom = "/custom:";
        /// <summary>
        /// Set by /custom:. When it is non-empty, the static constructor does not call
        /// SetAppSetting.
        /// </summary>
        public static string CustomCodeName { get; private set; }

        public static ShareNameManager ShareNameManager { get; private set; }
        public static RecentFileManager RecentFileManager { get; private set; }
        internal static UserLoginManager UserLoginManager { get; private set; }

        /// <summary>
        /// Read from SharedInfo rather than a local field, so it reflects whatever
        /// SetCurrentStartUpFilePath last stored there.
        /// </summary>
        public static string CurrentStartUpFilePath => SharedInfo.StartUpFilePath;

        /// <summary>
        /// True for any DemoType other than None. DemoType comes from /demo: or is assigned
        /// directly.
        /// </summary>
        public static bool IsDemo => DemoType != DemoType.None;
        public static DemoType DemoType { get; set; } = DemoType.None;

        /// <summary>
        /// Runs once on first use of AppData. The directories, mutexes and setting are ready only
        /// when it finishes without the early return.
        /// </summary>
        static AppData()
        {
            // SharedInfo is created first because CurrentStartUpFilePath and the event setters
            // read it even when the constructor returns early.
            SharedInfo = new SharedInfo();
            _terminalId = TerminalId.Empty;

            StartupTime = DateTime.Now;
            CopyAndPaste.AppSerial = StartupTime.Ticks;
            
            // From here on, a failed load of a name in CommonDllSet is handed to AssemblyResolve.
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve;

            // useRunAsAdministrator is true only when an entry assembly exists, and it gates both
            // command-line parsing and SetAppSetting.
            bool useRunAsAdministrator;
            if (System.Reflection.Assembly.GetEntryAssembly() != null)
            {
                useRunAsAdministrator = true;
                AppPath = System.Reflection.Assembly.GetEntryAssembly().Location;
                AppDir = Path.GetDirectoryName(AppPath);
            }
            else
            {
                // Without an entry assembly, the directory comes from the executing assembly, and
                // AppPath is that directory plus a fixed executable name.
                useRunAsAdministrator = false;
                AppDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                AppPath = Path.Combine(AppDir, "Brirarel.exe");
            }

            if (useRunAsAdministrator)
            {

                ParseCommandLineArgs();


                // A version request ends construction here, leaving the setting, directories,
                // mutexes and error-log hookup unset.
                if (IsVersion || !string.IsNullOrEmpty(VersionOutPath)) return;


            }

            // With no /app: path this yields a default AppSetting. Its user-data folder replaces
            // the standard one when it returns a value, and its documents folder is handed to
            // DbCreator.
            var appSetting = GetAppSetting(AppSettingPath);

            var programDataDir = MainInfo.GetProgramDataDir(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            var userDataDirBase = MainInfo.GetUserDataDir(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            var userDataDir = appSetting.GetUserDataDir() ?? userDataDirBase;
            // A custom user-data folder gets its own mutex name: the base name plus '-' and the
            // folder string's hash, for example '-123' for a hash of 123. The default folder keeps
            // the plain name.
            var userDataDirSuffix = (userDataDir == userDataDirBase) ? null : "-" + userDataDir.GetHashCode();
            DbCreator.CustomDefaultFolder = appSetting.GetDocumentsDir();
            ContentsDir = Path.Combine(AppDir, "Contents");

            ProgramDataMutex = new MutexHelper(MainInfo.ProgramDataMutexName);
            UserDataMutex = new MutexHelper(MainInfo.UserDataMutexName + userDataDirSuffix);

            TempDirInfo = new TempDirInfo();
            
            // Must run before SetAppSetting, which builds paths from ProgramDataDir and hands
            // UserDataDir to the managers.
            SetAppDir(programDataDir, userDataDir, MainInfo.IsBrirarel);
            
            if (useRunAsAdministrator)
            {
                // A /custom: run skips SetAppSetting, so AppSetting, the term and pc-property
                // paths and the three managers stay null until SetAppSetting is called.
                if (string.IsNullOrEmpty(CustomCodeName))
                {
                    SetAppSetting(appSetting);
                }
            }

            // Hooked up last, so it is not in place after a run that returned early above.
            StaticLog.SetErrorLogAction(App.WriteErrorLog);
        }



        /// <summary>
        /// Sets the three directories and the PcId. When the flag is true, it then sets the data
        /// file paths, applies the deferred command-line path and writes the first-use record.
        /// </summary>
        public static void SetAppDir(string programDataDir, string userDataDir, bool isBrirarel)
        {
            ProgramDataDir = programDataDir;
            UserDataDir = userDataDir;
            CacheDir = Path.Combine(userDataDir, "cache");
            // With a false flag, a fresh PcId.Create(5) is used and the data file paths stay null,
            // so UpdateSData later returns at once.
            if (!isBrirarel)
            {
                PcId = PcId.Create(5);
                return;
            }

            // justUpdated comes back from the loader and, when true, leads to the first-use record
            // at the end of this method.
            PcId = PcIdLoader.Load(GetPcIdPath(), out var justUpdated);

            _sDataPath = Path.Combine(ProgramDataDir, "." + "1sb0");
            _sDataPathOld = Path.Combine(ProgramDataDir, "." + "sbin");
            _mDataPath = Path.Combine(ProgramDataDir, "mdata" + ".json");
            _pcConfigPath = Path.Combine(ProgramDataDir, "pc_config" + ".json");
            _pcTokenPath = Path.Combine(ProgramDataDir, "pc_token" + ".json");
            _contractDllBinPath = Path.Combine(ProgramDataDir, "contract" + ".bin");
            _userProfilePath = Path.Combine(UserDataDir, "user_profile" + ".json");
            _newsInfoPath = Path.Combine(UserDataDir, "news" + ".json");
            _newsUserInfoPath = Path.Combine(UserDataDir, "news_user" + ".json");
            _appActionPath = Path.Combine(UserDataDir, "action" + ".json");

            // Runs after the paths are set and then clears itself, so the command-line file path
            // is applied at most once even if SetAppDir is called again.
            if (_setArgStartUpFilePathAction != null)
            {
                _setArgStartUpFilePathAction();
                _setArgStartUpFilePathAction = null;
            }
            
            if (justUpdated)
            {
                // Records the first-use time and the thanks-page flag in the action file;
                // returning true makes UpdateAppAction save it.
                UpdateAppAction(content =>
                {
                    content.FirstUseDateTime = DateTime.Now;
                    content.OpenFirstUseThanksPage = true;
                    return true;
                });
            }
        }

        private static string GetPcIdPath() => Path.Combine(ProgramDataDir, "." + "pbin");

        /// <summary>
        /// True only when the PcId file has valid content with a non-zero Vc; a missing or invalid
        /// file gives false.
        /// </summary>
        public static bool HasVcOfPcId()
        {
            var p = PcIdLoader.LoadValidContent(GetPcIdPath());
            return p != null && p.Vc != 0;
        }

        /// <summary>
        /// Staging file beside _sDataPath. UpdateSData always writes here first, and the file is
        /// moved over the main file afterwards.
        /// </summary>
        private static string SDataPathNew => _sDataPath + "-new";

        /// <summary>
        /// Created first in the static constructor. It carries the current start-up path and the
        /// two events wired below, and starts listening only through StartUpSharedInfo.
        /// </summary>
        private static readonly SharedInfo SharedInfo;

        private static AppSetting _appSetting;
        public static AppSetting AppSetting
        {
            get => _appSetting;
            private set => _appSetting = value;
        }

        /// <summary>
        /// Stores the setting and derives everything that depends on it. The managers are created
        /// in this order because RecentFileManager takes the ShareNameManager.
        /// </summary>
        public static void SetAppSetting(AppSetting appSetting)
        {
            AppSetting = appSetting;
            // The Hikari router address comes from the setting (the device's default otherwise),
            // for the program and the CTI connector alike.
            if (!string.IsNullOrEmpty(appSetting.HikariRouterIp))
            {
                global::Cti.Sip.SipCtiManager.GetInstance().HikariRouterIp = appSetting.HikariRouterIp;
            }

            
            // The term-data and pc-property file names pass through AddSettingSuffix, so they
            // depend on the loaded setting.
            _termDataPath = Path.Combine(ProgramDataDir, appSetting.AddSettingSuffix(".tbin"));
            
            _pcPropertyPath = Path.Combine(ProgramDataDir, appSetting.AddSettingSuffix("pc_property.json"));

            ShareNameManager = ShareNameManager.GetInstance(UserDataDir, UserDataMutex, appSetting);
            RecentFileManager = RecentFileManager.GetInstance(UserDataDir, UserDataMutex, ShareNameManager);
            UserLoginManager = UserLoginManager.GetInstance(UserDataDir, UserDataMutex, appSetting);
        }

        /// <summary>
        /// Replaces the values that GetDps would otherwise compute on its first call.
        /// </summary>
        public static void SetDps(long[] dps)
        {
            _dps = dps;
        }

        /// <summary>
        /// Returns null when no start-up path is set; otherwise the name comes from
        /// RecentFileManager, which SetAppSetting must already have created.
        /// </summary>
        public static string GetCurrentRealDbName()
        {
            var path = CurrentStartUpFilePath;
            if (string.IsNullOrEmpty(path))
                return null;

            return RecentFileManager.GetFileNames(path).DbName;
        }

        public static void StartUpSharedInfo()
        {
            SharedInfo.Listen();
        }

        /// <summary>
        /// Marks the start of a run: it resets the run-time clock, bumps the SData counters and
        /// returns the count of consecutive failed version checks. For example, with Vfc at 2, a
        /// false argument raises Vf and Vfc and returns 3; true resets Vfc and returns 0; null
        /// leaves all three check counters unchanged.
        /// </summary>
        public static int SetStartUp(bool? verCheckSuccess)
        {
            _resetTime = DateTime.Now;
            var continuousFailureCount = 0;
            // saveNew is false, so the update is moved from the staging file into the main SData
            // file at once.
            UpdateSData(data =>
            {
                data.Rc++;
                if (verCheckSuccess.HasValue)
                {
                    if (verCheckSuccess.Value)
                    {
                        data.Vs++;
                        data.Vfc = 0;
                    }
                    else
                    {
                        data.Vf++;
                        data.Vfc++;
                    }
                }

                // Copied out inside the callback because UpdateSData does not return the SData
                // instance.
                continuousFailureCount = data.Vfc;
                return true;
            }, false);
            // Listening starts only after the counters are saved.
            StartUpSharedInfo();
            return continuousFailureCount;
        }

        /// <summary>
        /// Adds the time since the last reset to Rt. When endData is given, it also overwrites Dt,
        /// Dr and Dsh with the latest table, record and share figures.
        /// </summary>
        public static void SaveEndAppData(EndAppData endData, bool saveNewFile)
        {
            var now = DateTime.Now;
            var span = now - _resetTime;
            // A negative span (clock moved back) or one over 300 days is dropped without saving
            // and without moving _resetTime. Example: a reset at 10:00 and a call at 10:30 adds 30
            // minutes, and a second call at 11:00 adds only the next 30.
            if (span < TimeSpan.Zero || span > TimeSpan.FromDays(300))
                return;

            // With saveNewFile true the result stays in the staging file, and the next GetSData or
            // UpdateSData reads it from there first.
            UpdateSData(data =>
            {
                data.Rt += span;
                if (endData != null)
                {
                    data.Dt = endData.TableCount;
                    data.Dr = endData.RecordTotalCount;
                    data.Dsh = endData.IsShareDb;
                }

                return true;
            }, saveNewFile);
            // Moving the reset point forward keeps the next call from counting the same span
            // twice.
            _resetTime = now;
        }

        /// <summary>
        /// Handles failed loads only for simple names in CommonDllSet, searching the two common
        /// program-files folders under a fixed subfolder. Other names return null, so the runtime
        /// reports its own failure.
        /// </summary>
        private static System.Reflection.Assembly AssemblyResolve(
            object sender, ResolveEventArgs args)
        {
            var dllNames = args.Name.Split(',');
            if (dllNames.Length == 0)
                return null;

            // The simple name is the text before the first comma of the full assembly name, for
            // example 'Lib' from 'Lib, Culture=neutral'.
            var dllName = dllNames[0];

            if (!CommonDllSet.Contains(dllName))
                return null;

            var assemblyFileName = dllName + ".dll";

            // The x86 common folder is tried before the native one, and the first existing file
            // wins.
            foreach (var folder in new[]
            {
                Environment.SpecialFolder.CommonProgramFilesX86, Environment.SpecialFolder.CommonProgramFiles
            })
            {
                var assemblyPath = Path.Combine(Environment.GetFolderPath(folder), "FreeStyle", assemblyFileName);
                if (File.Exists(assemblyPath))
                    return System.Reflection.Assembly.LoadFile(assemblyPath);
            }

            // A listed name found in neither folder throws instead of returning null, so the load
            // fails with this file name.
            throw new FileNotFoundException(assemblyFileName);
        }

        static readonly HashSet<string> CommonDllSet = new HashSet<string> { "ObriBex" };

        /// <summary>
        /// The nine characters that Windows does not allow in file names.
        /// </summary>
        public static readonly char[] InvalidFileNameChars = "\\/:*?\"<>|".ToCharArray();

        #region Util

        /// <summary>
        /// Null gives false; any path starting with ShareDbPrefix counts as a share database path.
        /// </summary>
        public static bool IsShareDbPath(string path) => path != null && path.StartsWith(ShareDbPrefix);

        public const string ShareDbPrefix = "share:";

        /// <summary>
        /// Reads every argument after the executable. Options start with '/', and any other
        /// argument is taken as a file to open. Unknown options are ignored, and a later option of
        /// the same kind overwrites an earlier one.
        /// </summary>
        static void ParseCommandLineArgs()
        {
            var argIndex = 0;
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                if (argIndex++ == 0) continue; // skip first one

                if (arg.StartsWith("/"))
                {
                    if (arg == OptionArgVer)
                    {
                        IsVersion = true;
                    }
                    else if (arg.StartsWith(OptionArgVerOut))
                    {
                        // Surrounding quotes are trimmed from the option value, as they are for
                        // /app: and /custom:.
                        VersionOutPath = arg.Substring(OptionArgVerOut.Length).Trim('\"');
                    }
                    else if (arg.StartsWith(OptionArgAppSetting))
                    {
                        // Made absolute against the current directory, so a relative /app: path
                        // depends on where the process was started.
                        AppSettingPath = Path.GetFullPath(arg.Substring(OptionArgAppSetting.Length).Trim('\"'));
                    }
                    else if (arg.StartsWith(OptionArgDemo))
                    {
                        // A value that does not parse as DemoType leaves DemoType as it was.
                        if (Enum.TryParse(arg.Substring(OptionArgDemo.Length), out DemoType t))
                            DemoType = t;
                    }
                    else if (arg == "/resident")
                    {
                        ResidentRequest = true;
                    }
                    else if (arg.StartsWith(OptionArgCustom))
                    {
                        CustomCodeName = arg.Substring(OptionArgCustom.Length).Trim('\"');
                    }
                }
                else
                {
                    // Only the path is computed now; applying it waits for SetAppDir through the
                    // stored delegate.
                    var path = ResidentController.GetPath(arg);
                    _setArgStartUpFilePathAction = () => SetArgStartUpFilePath(path);
                }
            }
        }

        /// <summary>
        /// Routes the path by its form: the share prefix first, then the database extension, the
        /// pack extension, and finally whatever TableMakingController accepts. Anything else is
        /// ignored.
        /// </summary>
        private static void SetArgStartUpFilePath(string path)
        {
            if (path.StartsWith(ShareDbPrefix))
            {
                try
                {
                    // A share path that fails to expand with a SystemException leaves
                    // ArgStartUpFilePath unset.
                    ArgStartUpFilePath = ExpandShareDbRelativePath(path);
                }
                catch (SystemException)
                {
                    // ignored
                }
            }
            else if (path.EndsWith(DbFileExt))
            {
                ArgStartUpFilePath = path;
            }
            else if (path.EndsWith(PackFileExt))
            {
                ArgPackFilePath = path;
            }
            else if (TableMakingController.IsDbMakingFilePath(path))
            {
                ArgDbMakingFilePath = path;
            }
        }

        /// <summary>
        /// Rewrites a share path whose parent folder is not the default so that the folder is
        /// absolute, keeping the same DbId.
        /// </summary>
        static string ExpandShareDbRelativePath(string pathArg)
        {
            var shareInfo = ShareDbInfo.ParseStartUpFilePath(pathArg);
            if (shareInfo.IsDefaultParentDir)
                return pathArg; // 受け入れられたパス

            // Path.GetFullPath resolves a relative parent folder against the current directory.
            var parentDir = Path.GetFullPath(shareInfo.ParentDir);
            return ShareDbInfo.GetStartUpFilePath(shareInfo.DbId, parentDir);
        }

        /// <summary>
        /// Builds the argument that ParseCommandLineArgs reads back, for example '/demo:None' for
        /// DemoType.None.
        /// </summary>
        public static string GetDemoArg(DemoType demoType)
        {
            var demoTypeString = demoType.ToString();
            return OptionArgDemo + demoTypeString;
        }

        /// <summary>
        /// Both event setters only pass the handler on to the matching SharedInfo event.
        /// </summary>
        public static void SetMainWindowActivated(EventHandler handler)
        {
            SharedInfo.MainWindowActivated += handler;
        }

        public static void SetResidentStatusChanged(EventHandler handler)
        {
            SharedInfo.ResidentStatusChanged += handler;
        }

        /// <summary>
        /// Stores the path in SharedInfo, which makes it the value that CurrentStartUpFilePath and
        /// IsCurrentFile see.
        /// </summary>
        public static void SetCurrentStartUpFilePath(string path)
        {
            SharedInfo.StartUpFilePath = path;
        }

        /// <summary>
        /// Uses plain string equality, so paths that differ only in case or form do not match.
        /// </summary>
        public static bool IsCurrentFile(string path)
        {
            return CurrentStartUpFilePath == path;
        }

        #endregion

        #region ClientInfo

        /// <summary>
        /// Collects the PcId code, the SData counters and the MData into one object; ProductVersion
        /// must be non-null.
        /// </summary>
        public static ClientInfo GetClientInfo()
        {
            var p = new PData {P = PcId.Code,};
            var s = GetSData();
            var m = LoadMData();
            return new ClientInfo {V = ProductVersion.ToString(), P = p, S = s, M = m,};
        }

        /// <summary>
        /// Reads the second line of version.txt in AppDir as an integer. A missing file, fewer than
        /// two lines, a non-number, or an IO or access error gives -1. Example: lines 'x' and ' 42
        /// ' give 42.
        /// </summary>
        public static int GetSourceId()
        {
            try
            {
                var filePath = System.IO.Path.Combine(AppDir, "version.txt");
                if (File.Exists(filePath))
                {
                    var lines = File.ReadAllLines(filePath);
                    if (lines.Length >= 2 && int.TryParse(lines[1].Trim(), out var sourceId))
                    {
                        return sourceId;
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // ignored
            }
            catch (IOException)
            {
                // ignored
            }
            return -1;
        }

        private static long[] _dps;
        /// <summary>
        /// Computed once and cached unless SetDps supplied values. The three entries are the system
        /// serial and the creation ticks of two common folders.
        /// </summary>
        public static long[] GetDps()
        {
            if (_dps != null)
                return _dps;

            _dps = new long[]
            {
                SystemInfo.GetSystemSerial(),
                GetCreationTime(Environment.SpecialFolder.CommonApplicationData),
                GetCreationTime(Environment.SpecialFolder.CommonDesktopDirectory),
            };

            return _dps;
        }
        /// <summary>
        /// Any failure reading the folder's creation time yields 0 rather than an exception.
        /// </summary>
        private static long GetCreationTime(Environment.SpecialFolder folder)
        {
            try
            {
                var dateTime = Directory.GetCreationTime(Environment.GetFolderPath(folder));
                return dateTime.Ticks;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Caches filled by GetTermData and GetPcProperty; they start empty and are refreshed by
        /// every load and by every update that saves.
        /// </summary>
        private static TerminalId _terminalId;
        private static string _terminalName;
        /// <summary>
        /// An empty cached name counts as missing, so a property file with no name is reread on
        /// every call.
        /// </summary>
        public static string GetTerminalName(bool useCache = true)
        {
            if (useCache && !string.IsNullOrEmpty(_terminalName))
                return _terminalName;

            GetPcProperty();
            return _terminalName;
        }

        /// <summary>
        /// Loads under ProgramDataMutex. A missing file yields a new PcProperty, and its name
        /// refreshes the cache.
        /// </summary>
        public static PcProperty GetPcProperty()
        {
            using (ProgramDataMutex.Lock())
            {
                var data = LoadJson<PcProperty>(_pcPropertyPath);
                _terminalName = data.TerminalName;
                return data;
            }
        }

        /// <summary>
        /// Returns null when func returns false or the save fails, and in that case the cached name
        /// is left as it was.
        /// </summary>
        public static PcProperty UpdatePcProperty(Func<PcProperty, bool> func)
        {
            using (ProgramDataMutex.Lock())
            {
                var data = UpdateJson<PcProperty>(_pcPropertyPath, func);

                if (data != null)
                {
                    _terminalName = data.TerminalName;
                }

                return data;
            }
        }

        /// <summary>
        /// The pc-config, pc-token, user-profile and contract helpers below only wrap the load or
        /// update in the lock of the directory that holds the file.
        /// </summary>
        public static PcConfig GetPcConfig()
        {
            using (ProgramDataMutex.Lock())
            {
                return LoadJson<PcConfig>(_pcConfigPath);
            }
        }

        public static void UpdatePcConfig(Func<PcConfig, bool> func)
        {
            using (ProgramDataMutex.Lock())
            {
                UpdateJson(_pcConfigPath, func);
            }
        }

        public static PcToken GetPcTokenData()
        {
            using (ProgramDataMutex.Lock())
            {
                return LoadJson<PcToken>(_pcTokenPath);
            }
        }

        public static void UpdatePcTokenData(Func<PcToken, bool> func)
        {
            using (ProgramDataMutex.Lock())
            {
                UpdateJson(_pcTokenPath, func);
            }
        }

        public static UserProfile GetUserProfile()
        {
            using (UserDataMutex.Lock())
            {
                return LoadJson<UserProfile>(_userProfilePath);
            }
        }

        public static void UpdateUserProfile(Func<UserProfile, bool> func)
        {
            using (UserDataMutex.Lock())
            {
                UpdateJson(_userProfilePath, func);
            }
        }



        private static NewsInfo _newsInfo;
        /// <summary>
        /// Loaded at most once per process. Since LoadJson never gives null, later calls return the
        /// cached object until SaveNewsInfo replaces it.
        /// </summary>
        public static NewsInfo GetNewsInfo()
        {
            if (_newsInfo != null)
                return _newsInfo;

            using (UserDataMutex.Lock())
            {
                _newsInfo = LoadJson<NewsInfo>(_newsInfoPath);
            }
            return _newsInfo;
        }
        /// <summary>
        /// Null is ignored; otherwise the cache is replaced before the file is written.
        /// </summary>
        public static void SaveNewsInfo(NewsInfo newsInfo)
        {
            if (newsInfo == null)
                return;

            _newsInfo = newsInfo;

            using (UserDataMutex.Lock())
            {
                JsonUtility.SaveObject(newsInfo, _newsInfoPath, false);
            }
        }

        /// <summary>
        /// With SkipVerCheck the file counts as present without any check; AppSetting must be set.
        /// </summary>
        public static bool ExistsNewsInfo()
        {
            if (AppSetting.SkipVerCheck)
                return true;

            using (UserDataMutex.Lock())
            {
                return File.Exists(_newsInfoPath);
            }
        }

        /// <summary>
        /// Loads or creates the content, lets func change it, and writes the file directly only
        /// when func returns true. Unlike UpdateJson, it uses no staging file.
        /// </summary>
        public static void UpdateNewsUserInfo(Func<NewsUserInfo, bool> func)
        {
            using (UserDataMutex.Lock())
            {
                var c = LoadJson<NewsUserInfo>(_newsUserInfoPath);
                if (!func(c))
                    return;

                JsonUtility.SaveObject(c, _newsUserInfoPath, false);
            }
        }

        /// <summary>
        /// Same load, change and conditional write as UpdateNewsUserInfo, applied to the action
        /// file.
        /// </summary>
        public static void UpdateAppAction(Func<AppActionContent, bool> func)
        {
            using (UserDataMutex.Lock())
            {
                var c = LoadJson<AppActionContent>(_appActionPath);
                if (!func(c))
                    return;

                JsonUtility.SaveObject(c, _appActionPath, false);
            }
        }
        /// <summary>
        /// An empty cached id triggers a reload through GetTermData, as does passing useCache as
        /// false.
        /// </summary>
        public static TerminalId GetTerminalId(bool useCache = true)
        {
            if (useCache && !_terminalId.IsEmpty)
                return _terminalId;

            GetTermData();
            return _terminalId;
        }

		/// <summary>
		/// Loads through LoadLoadData, so the serial check runs, and refreshes the cached terminal
		/// id.
		/// </summary>
		public static TermData GetTermData()
        {
            using (ProgramDataMutex.Lock())
            {
                var data = LoadLoadData(_termDataPath);
                _terminalId = data.Terminal;
                return data;
            }
        }

        /// <summary>
        /// The cached id is updated only when func returns true. SaveData ignores IO and access
        /// errors, so the cache can hold a value that was not written.
        /// </summary>
        public static void UpdateTermData(Func<TermData, bool> func)
        {
            using (ProgramDataMutex.Lock())
            {
                var data = LoadLoadData(_termDataPath);
                if (!func(data))
                    return;

                SaveData(_termDataPath, data);
                _terminalId = data.Terminal;
            }
        }

        /// <summary>
        /// Ties term data to the system serial stored in Vc. Example: a file with Vc 111, read on a
        /// system whose serial is 222, is logged, deleted and replaced by a fresh TermData whose Vc
        /// is 222.
        /// </summary>
        private static TermData LoadLoadData(string path)
        {
            var data = LoadData<TermData>(path);
            var sys = SystemInfo.GetSystemSerial();

            if (sys != 0) // Windows セキュリティ によるサンドボックス化で0 になる
            {
                if (data.Vc != 0)
                {
                    if (sys != data.Vc)
                    {
                        App.WriteErrorLog("tId vc error: " + data.Terminal.ToString(), null);
                        FileUtility.SafeDeleteFile(path);
                        return new TermData {Vc = sys};
                    }
                }
                else
                {
                    // A zero Vc is stamped with the serial but saved only if the file exists, so
                    // reading never creates the file.
                    data.Vc = sys;
                    if (File.Exists(path))
                        SaveData(path, data);
                }
            }

            return data;
        }

        /// <summary>
        /// Reads the newest copy: the staging file if present (which is then moved over the main
        /// file), else the main file, else the old file, else a new SData. Adjust runs on any copy
        /// read from disk.
        /// </summary>
        public static SData GetSData()
        {
            using (ProgramDataMutex.Lock())
            {
                var data = ReadData<SData>(SDataPathNew, s=> s.Adjust());
                if (data != null)
                {
                    FileUtility.SafeMoveFile(SDataPathNew, _sDataPath);
                    return data;
                }
                data = ReadData<SData>(_sDataPath, s => s.Adjust());
                if (data != null) return data;
                return LoadData<SData>(_sDataPathOld, s => s.Adjust());
            }
        }


        /// <summary>
        /// Returns at once when SetAppDir set no paths. The data is picked in the same fallback
        /// order as in GetSData, and func returning false skips saving.
        /// </summary>
        public static void UpdateSData(Func<SData, bool> func, bool saveNew)
        {
            if (string.IsNullOrEmpty(_sDataPath)) return;

            using (ProgramDataMutex.Lock())
            {
                var data = ReadData<SData>(SDataPathNew, s => s.Adjust())
                           ?? ReadData<SData>(_sDataPath, s => s.Adjust())
                           ?? LoadData<SData>(_sDataPathOld, s => s.Adjust());
                if (!func(data)) return;
                SaveData(SDataPathNew, data);

                // With saveNew the change stays in the staging file; otherwise it replaces the
                // main file.
                if (saveNew) return;
                FileUtility.SafeMoveFile(SDataPathNew, _sDataPath);
            }
        }


        public static MData LoadMData()
        {
            using (ProgramDataMutex.Lock())
            {
                var mData = GetMData();
                if (mData == null)
                    return null;

                var mDataBase = JsonUtility.LoadObject<MData>(_mDataPath, false);
                mData.N = mDataBase == null ? 0 : mDataBase.N;

                if (JsonUtility.SerializingCompare(mData, mDataBase))
                    return null;

                mData.N++;
                return mData;
            }
        }

        /// <summary>
        /// Nothing is written when the client info has no MData.
        /// </summary>
        public static void SaveMData(ClientInfo clientInfo)
        {
            if (clientInfo.M == null)
                return;

            using (ProgramDataMutex.Lock())
            {
                JsonUtility.SaveObject(clientInfo.M, _mDataPath, false);
            }
        }

        private static MData GetMData()
        {
            return null;
        }

        private static float GetDpi()
        {
            using (var form = new Form())
            using (var graphics = form.CreateGraphics())
            {
                return Math.Max(graphics.DpiX, graphics.DpiY);
            }
        }
        #endregion

        #region Contract

        /// <summary>
        /// Loads and saves the contract data with the flag set to true on both sides, so the two
        /// calls must keep matching.
        /// </summary>
        public static ContractDlls LoadContractDlls()
        {

            using (ProgramDataMutex.Lock())
            {
                return JsonUtility.LoadObject<ContractDlls>(_contractDllBinPath, true);
            }

        }
        public static void SaveContractDlls(ContractDlls dll)
        {
            if (dll == null)
                return;

            using (ProgramDataMutex.Lock())
            {
                JsonUtility.SaveObject(dll, _contractDllBinPath, true);
            }

        }
        #endregion



        #region SaveLoad

        /// <summary>
        /// A missing or unreadable file gives a new T, so callers never get null from here.
        /// </summary>
        private static T LoadJson<T>(string path)
            where T : class, new()
        {
            var data = JsonUtility.LoadObject<T>(path, false);
            if (data == null)
                data = new T();

            return data;
        }

        /// <summary>
        /// Loads the data, lets func edit it, and saves it to a temporary file named path plus '.'
        /// and the current ticks. It then deletes the old file and moves the new one in. Returns
        /// the object read back from disk, or default when func returns false or an IO or access
        /// error occurs.
        /// </summary>
        private static T UpdateJson<T>(string path, Func<T, bool> func)
            where T : class, new()
        {
            const bool asFs = false;

            var data = LoadJson<T>(path);
            if (!func(data))
                return default;

            var newPath = $"{path}.{DateTime.Now.Ticks}";
            try
            {
                JsonUtility.SaveObjectThrowable(data, newPath, asFs);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                File.Move(newPath, path);
                // Reading back returns what was actually stored, not the edited instance.
                return JsonUtility.LoadObject<T>(path, asFs);
            }
            catch (IOException e)
            {
                App.WriteErrorLog($"{nameof(UpdateJson)} {nameof(IOException)}: {typeof(T).Name}", e);
            }
            catch (UnauthorizedAccessException e)
            {
                App.WriteErrorLog($"{nameof(UpdateJson)} {nameof(UnauthorizedAccessException)}: {typeof(T).Name}", e);
            }
            finally
            {
                // Removes the temporary file when a step failed before the move; after a
                // successful move that file no longer exists.
                FileUtility.SafeDeleteFile(newPath);
            }

            return default;
        }

        /// <summary>
        /// Returns null for a missing file or an IO or access error; other exceptions reach the
        /// caller. adjustAction runs only on a non-null result.
        /// </summary>
        private static T ReadData<T>(string path, Action<T> adjustAction = null)
            where T : class, new()
        {
            try
            {
                if (File.Exists(path))
                {
                    var data = JsonUtility.NetDeserialize<T>(File.ReadAllBytes(path), true);
                    if (data != null && adjustAction != null)
                        adjustAction(data);
                    return data;
                }
            }
            catch (IOException)
            {
                // ignored
            }
            catch (UnauthorizedAccessException)
            {
                // ignored
            }

            return null;
        }


        /// <summary>
        /// Falls back to a new T, and adjustAction is not run on that fresh object.
        /// </summary>
        private static T LoadData<T>(string path, Action<T> adjustAction = null)
            where T : class, new()
        {
            var data = ReadData(path, adjustAction);
            if (data == null)
                data = new T();

            return data;
        }

        /// <summary>
        /// Writes through a ticks-named temporary file and then replaces the target. IO and access
        /// errors are caught and dropped, so callers cannot tell whether the save happened.
        /// </summary>
        private static void SaveData<T>(string path, T data)
            where T : class
        {
            const bool asFs = true;

            try
            {
                FileUtility.PreparePath(path);
                var newPath = $"{path}.{DateTime.Now.Ticks}";
                FileUtility.SafeDeleteFile(newPath);
                var bytes = JsonUtility.NetSerialize(data, asFs);
                File.WriteAllBytes(newPath, bytes);
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(newPath, path);
            }
            catch (IOException)
            {
                // ignored
            }
            catch (UnauthorizedAccessException)
            {
                // ignored
            }
        }

        /// <summary>
        /// With the Conditional attribute, calls to this method, including their arguments, are
        /// compiled out unless DEBUG is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        internal static void SaveDebugData(object data, string orgPath)
        {
            JsonUtility.SaveObject(data, orgPath + ".json", false);
        }
        #endregion

        #region AppSetting

        /// <summary>
        /// A non-empty path is loaded even after the missing-file message. A setting without
        /// SettingName is reported and replaced by the default AppSetting, as is a null load or an
        /// empty path.
        /// </summary>
        private static AppSetting GetAppSetting(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                if (!File.Exists(path))
                    System.Windows.MessageBox.Show($"\"{path}\" が見つかりません。");

                var userSetting = XmlUtility.LoadObject<AppSetting>(path);
                if (userSetting != null)
                {
                    userSetting.SetFilePath(path);
                    if (string.IsNullOrEmpty(userSetting.SettingName))
                        System.Windows.MessageBox.Show($"\"{path}\" の SettingName が未設定です。");
                    else
                        return userSetting;
                }
            }

            return new AppSetting();
        }

        public static string GetSettingError()
        {

            return null;
        }
        #endregion
    }
}
