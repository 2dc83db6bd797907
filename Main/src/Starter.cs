/*
 * Runs application startup and shutdown. Start wraps StartInternal so that an exception on the UI
 * thread or on any other thread ends in an error prompt and a forced exit. StartInternal runs an
 * ordered chain of checks: launch flags, settings, clock, update check, language, temp folder,
 * license restriction, pack file and data file lock. A failing check usually calls startedAction,
 * shows a message and calls RunExit. After the checks it builds the UiGlobal shared by later code
 * and shows MainWindow. RunExit and the Exit event both reach ExitInternal, which records end
 * statistics, disposes or aborts the UiGlobal and deletes the temp folder.
 */
using CommonData;
using DataStructure;
using DataStructure.Config;
using Brirarel;
using JetBrains.Annotations;
using Main.Data;
using Main.Data.Sub;
using Main.Help;
using Main.License;
using Main.PcSetting;
using Main.Tools;
using Main.Version;
using Themes;
using UtilitiesLib;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using UtilitiesLib.Log;
using UtilitiesLib.Net;
using UiSupporting;
using UiSupporting.UserControls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Net;
using WebApiCommon;
using InfoBase;
using WebApiCommon.License;
using Main.DbCreation;
using Main.DbShare;
using WebApiCommon.Help;
using WebApiCommon.VerInfo;
using static System.Math;
using Main.DbPacking;
using Main.Net;
using StringUtility = UtilitiesLib.Basic.StringUtility;


namespace Main {
	/// <summary>
	/// Keeps the UiGlobal and MainWindow built during startup so that the exit paths can save and
	/// release them.
	/// </summary>
	public class Starter : IStarter {

		public const string UnexpectedErrorMsg = "予期せぬエラーです。";

		private static readonly VersionInfo Version = new VersionInfo(8, 0, 1);       // バージョン
		/// <summary>
		/// Serves two purposes: it is the failure count at which startup forces a license server
		/// check, and it is the HTTP connection limit set in StartInternal.
		/// </summary>
		private const int VerCheckContinuousFailureCount = 20;

		private static readonly bool IsDownloadOnly = true;                         // ダウンロードのみ（右クリックメニューとか消せないので、敢えて全部に対応はしない。）

		// ==================================================

		private static readonly Logger Log = Logger.Get(nameof(Starter));


		// ==================================================

		public void Start(Application application, Action startedAction) {
			// This is registered first so that exceptions on other threads reach the handler;
			// exceptions on the startup thread are caught by the try below instead.
			AppDomain.CurrentDomain.UnhandledException 
				+= (sender, args) => HandleUnexpectedException(args.ExceptionObject as Exception, false);
			try {
				StartInternal(application, startedAction);
			} catch (Exception e) {
				Trace.WriteLine("Error: " + e.Message);
				HandleUnexpectedException(e, true);
			}

			// ======================================================
			void HandleUnexpectedException(Exception e, bool isMainThread) {
				// startedAction runs first so the caller is released before any dialog appears.
				startedAction();
				var threadType = isMainThread ? "Main thread" : "Another thread";
				App.WriteErrorLog("uncaught exception: " + threadType, e);

				// An UnsustainableException shows its own message and skips the send-error prompt.
				if (e is UnsustainableException unsustainableException) {
					exitWithError(false, unsustainableException.Message);
					return;
				}

				var sendError = MessageBox.Show("予期せぬエラーです。\nこの問題が解決できるようにエラーを送信しますか？", MainInfo.AppName, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
				var errorInfo = sendError
					? ErrorSendWindow.PrepareErrorPcInfo(_uiGlobal)
					: null;

				// Off the main thread, the error window is queued on the UI dispatcher. This
				// thread then sleeps for Int32.MaxValue milliseconds so it does not go on while
				// the dispatcher shows the window and exits.
				var dispatcher = isMainThread ? null : _uiGlobal?.Dispatcher;
				if (sendError && dispatcher != null) {
					dispatcher.BeginInvoke(new Action(ShowErrorWindow));
					Thread.Sleep(Int32.MaxValue);
					return;
				}

				exitWithError(sendError, errorPcInfo: errorInfo);

			// ----------------------------------
				void ShowErrorWindow() {
					exitWithError(true, errorPcInfo: errorInfo);
				}
			}

			// Shows the error window if asked, then the message (or the default exit text), then
			// calls RunExit. RunExit ends the process, so this does not return.
			void exitWithError(bool showErrorWindow, [CanBeNull] string message = null, [CanBeNull] ErrorPcInfo errorPcInfo = null) {
				if (showErrorWindow) {
					MenuData.ShowErrorWindow(_uiGlobal, _mainWindow, true, errorPcInfo);
				}
				MessageBox.Show(message ?? "プログラムを終了します。", MainInfo.AppName);
				RunExit(App.ExitUnexpectedError);
			}
		}

		/// <summary>
		/// Every failing step returns right after RunExit. Later steps depend on earlier ones: the
		/// temp folder and restriction must exist before UiGlobal, and UiGlobal must exist before
		/// the pack file, lock and window steps.
		/// </summary>
		private void StartInternal(Application application, Action startedAction) {
			((IApp)application).Starter = this;
			var dispatcher = application.Dispatcher;
			InitializeLogger(dispatcher.Thread);

			// --------
			UiDefs.SetWriteErrorLogAction(App.WriteErrorLog);

			// --------
			AppData.ProductVersion = Version;

			// In version-only mode the version is shown and the app exits before any settings are
			// validated.
			if (AppData.IsVersion) {
				startedAction();
				MessageBox.Show($"Version: {AppData.ProductVersion}", MainInfo.AppName);
				RunExit(App.ExitNormal);
				return;
			}

			// ------------
			if (!string.IsNullOrEmpty(AppData.VersionOutPath)) {
				startedAction();
				OutputVersionFile(AppData.VersionOutPath);
				RunExit(CheckBuiltFiles() ? App.ExitNormal : App.ExitFileCheckError);
				return;
			}

			// --------
			var errorMessage = AppData.GetSettingError();
			if (errorMessage != null) {
				startedAction();
				MessageBox.Show(errorMessage, MainInfo.AppName);
				RunExit(App.ExitStartError);
				return;
			}
			// A negative source id ends the run with a normal exit code and no message.
			if (AppData.GetSourceId() < 0) {
				startedAction();
				RunExit(App.ExitNormal);
				return;
			}

			// --------
			ApplyTheme();
			UiDefs.SetupUICulture();
			// On failure this exits with code 8, the same code used for the PRO license failure
			// below.
			if (DateTime.Today < new DateTime(2010, 1, 1)) {
				startedAction();
				MessageBox.Show("パソコンの時計が正しくありません。時計を現時刻に合わせて下さい。", MainInfo.AppName);
				RunExit(8);
				return;
			}

			// --------
			ServicePointManager.DefaultConnectionLimit = VerCheckContinuousFailureCount;
			// Raises both thread pool minimums to at least 10 and keeps larger values: minimums of
			// 4 and 4 become 10 and 10, while 16 stays 16.
			ThreadPool.GetMinThreads(out var nThreads, out var nThreads2);
			ThreadPool.SetMinThreads(Max(10, nThreads), Max(10, nThreads2));

			StringUtility.ContentsDir = AppData.ContentsDir;
			// The result is null unless a usable custom code is configured. Its Setup runs only
			// after the main window loads.
			var custom = GetCustomObj(AppData.CustomCodeName);

			// --------
			var browserAccess = GetBrowserAccess(startedAction);

			// --------
			bool? hasNewVer = null;
			var hasUpdated = false;
			// The check runs only when the interval since the last check has passed or no news
			// info is stored. If no check runs, hasNewVer stays null when it is passed to
			// SetStartUp.
			if (!AppData.AppSetting.SkipVerCheck) {
				var lastVerCheckDateTime = AppData.GetPcConfig().LastVerCheckDateTime;
				if (DateTime.Now >= lastVerCheckDateTime.AddHours(VerInfoProperties.VerCheckMinIntervalHours)
					|| !AppData.ExistsNewsInfo()) {
					var hasConnectionError = false;
					// The restriction is built here without a server check and only to hand to the
					// updater; its connection-error flag is discarded.
					var versionUpdater = Main.Version.VersionUpdater.CreateInstance(GetRestriction(false, ref hasConnectionError), AppData.AppSetting.VerInfoUrl);
					// A non-null updater is taken to mean that a new version exists.
					hasNewVer = versionUpdater != null;
					hasUpdated = VerUpProcess(startedAction, versionUpdater, browserAccess);
				}
			}

			// --------
			var failureCount = AppData.SetStartUp(hasNewVer);
			// When an update was taken, the app exits normally right after the startup has been
			// recorded.
			if (hasUpdated) {
				RunExit(App.ExitNormal);
				return;
			}

			// --------
			if (CultureInfo.CurrentCulture.LCID != 1041) {        // 日本語の LCID は 1041
				startedAction();

				var ret = MessageBox.Show(
					"現在 Brirarel は日本語のみをサポートします。それ以外の言語では正しく動作しません。\n" +
					"それでも起動しますか？",
					MainInfo.AppName, MessageBoxButton.YesNo);
				if (ret != MessageBoxResult.Yes) {
					RunExit(App.ExitStartError);
					return;
				}
			}

			// --------
			if (!(AppData.TempDirInfo.IsSet || RemakeTempDir("~brirarel"))) {
				startedAction();
				MessageBox.Show("作業フォルダの準備に失敗しました。\n" + AppData.TempDirInfo.TempDir, MainInfo.AppName);
				RunExit(App.ExitTempDirError);
				return;
			}

			// --------
			var hasConnectError = false;
			// The server is asked only if a new version was found or the count reached 20; with 19
			// and no new version, only the locally stored license data is used.
			var restriction = GetRestriction(hasNewVer == true || failureCount >= VerCheckContinuousFailureCount, ref hasConnectError);
			// Null comes from GetRestriction catching UnknownOptionException, meaning the license
			// carries an option this build rejects.
			if (restriction == null) {
				startedAction();
				MessageBox.Show("未知のオプションが付与されています。バージョンアップして下さい。", MainInfo.AppName);
				RunExit(4);
				return;
			}
			// All three conditions must hold: a PRO license, a failed server contact in this run,
			// and a count of at least 20. With 19 failures the app still starts.
			if (restriction.IsPro && hasConnectError && failureCount >= VerCheckContinuousFailureCount) {
				startedAction();
				MessageBox.Show("PRO版のライセンスが確認出来ません。インターネット接続を確認して再度起動してください。", MainInfo.AppName);
				RunExit(8);
				return;
			}

			// --------
			if (!AppData.ExistsNewsInfo()) {
				// Missing news is only a warning; startup goes on after the pause and the message.
				Thread.Sleep(3000);
				startedAction();
				MessageBox.Show("お知らせの取得に失敗しました。インターネット接続を確認して下さい。", MainInfo.AppName);
			}

			// --------
			var telNoSplitter = TelNoSplitter.Load(Path.Combine(AppData.ContentsDir, "TelNo.dat"));
			var zipCodeLookup = ZipCodeLookup.Load(Path.Combine(AppData.ContentsDir, "ZipCode.dat"));
			// Input is normalized before lookup, so differently formatted postal codes map to the
			// same entry.
			Func<string, ZipAddress> zipCodeToAddress = str => zipCodeLookup.GetAddress(ShortTextFormatter.NormalizeCode(str));
			// From here _uiGlobal is non-null, so ExitInternal will save data and release it on
			// exit.
			_uiGlobal = new UiGlobal(MainInfo.AppName, dispatcher, restriction, telNoSplitter, zipCodeToAddress, browserAccess) { WriteErrorLogAction = App.WriteErrorLog };

			// --------
			AppData.RecentFileManager.ErrorOccurred 
				+= (sender, args) => _uiGlobal.ShowMessage(args.Message, null, owner: null);

			// --------
			ErrorSendWindow.CheckSavedInfo(_uiGlobal, startedAction);

			// --------
			var packFilePath = AppData.ArgPackFilePath;
			// A successful unpack stores the unpacked data path in ArgStartUpFilePath, which the
			// lock step below then opens.
			if ( ! string.IsNullOrEmpty(packFilePath)) {
				startedAction();
				if ( ! OpenPackFile(_uiGlobal, packFilePath)) {
					RunExit(App.ExitStartError);
					return;
				}
			}

			// --------
			DataFileLock dataFileLock = null;
			var startUpFilePath = AppData.ArgStartUpFilePath;
			if ( ! string.IsNullOrEmpty(startUpFilePath)) {
				// A start-up path that parses as a shared DB is prepared first; a non-null result
				// is the error text.
				var dbPath = ShareDbInfo.ParseStartUpFilePath(startUpFilePath);
				if (dbPath != null) {
					var result = DbCreator.PrepareShareDb(dbPath);
					if (result != null) {
						startedAction();
						MessageBox.Show("共有DBの準備に失敗：" + result, MainInfo.AppName);
						RunExit(App.ExitShareDbError);
						return;
					}
				}

				var resident = !AppData.ResidentRequest;
				// The lock fails when the file is already open elsewhere. The lock is then
				// disposed, its message shown and the other process activated before exiting.
				dataFileLock = new DataFileLock(startUpFilePath, true, true, resident);
				if (!dataFileLock.IsSuccess) {
					startedAction();
					dataFileLock.Dispose();
					MessageBox.Show(dataFileLock.ErrorMesssage, MainInfo.AppName);
					dataFileLock.ActivateOtherProcess();
					RunExit(App.ExitAlreadyOpened);
					return;
				}
			}

			// --------
			application.Exit += AppExit;
			application.SessionEnding += AppSessionEnding;

			MainWindow mainWindow;
			try {
				mainWindow = new MainWindow(_uiGlobal, dataFileLock, startedAction);
			} catch (ApplicationException) {
				startedAction();
				RunExit(App.ExitStartError);
				return;
			}

			application.MainWindow = mainWindow;     // 通常は、.Run() に渡したウィンドウが、作られた後に渡される。代用品。
			// Custom setup and the first-use page wait for the window to finish loading.
			mainWindow.Loaded += (a, b) => {
				startedAction();
				custom?.Setup(_uiGlobal);
				OpenThanksPageWhenFirstUse();
			};
			mainWindow.Show();
			_mainWindow = mainWindow;
		}


		// ==================================================

		private static BrowserAccess GetBrowserAccess(Action startedAction) {
			// Uses the saved browser setting when there is one. Otherwise, only while the
			// first-use flag is set, it detects or asks for a browser and saves it. The callback
			// returns false, so the flag is only read here and left for OpenThanksPageWhenFirstUse
			// to clear.
			var browserAccess = new BrowserAccess();

			var browserSetting = PcSettingWindow.LoadContent()?.Browser?.GetBrowserSetting();
			if (browserSetting == null) {
				var openFirstUseThanksPage = false;
				AppData.UpdateAppAction(content => {
					openFirstUseThanksPage = content.OpenFirstUseThanksPage;
					return false;       // not update file.
				});
				if (openFirstUseThanksPage) {
					browserSetting = FindBrowser(browserAccess, startedAction);
					PcSettingWindow.UpdateBrowserSetting(browserSetting);
				}
			}
			if (browserSetting != null) {
				browserAccess.Setting = browserSetting;
			}
			return browserAccess;
		}

		/// <summary>
		/// With exactly one open browser it is chosen silently; with none or several the user picks
		/// one in a window after the caller is released.
		/// </summary>
		private static BrowserSetting FindBrowser(BrowserAccess browserAccess, Action startedAction) {
			var types = browserAccess.GetOpenedBrowsers();
			if (types.Length == 1) {
				return new BrowserSetting {
					Type = types[0],
				};
			}
			startedAction();
			return BrowserSettingSimpleWindow.Open(browserAccess);
		}

		private static BrowserType FindBrowserType(BrowserAccess browserAccess) {
			var types = browserAccess.GetOpenedBrowsers();
			// Gives NotSet unless exactly one browser is open.
			return types.Length == 1 ? types[0] : BrowserType.NotSet;
		}


		// ==================================================

		private static bool OpenPackFile(UiGlobal uiGlobal, string packFilePath) {
			// Success is judged only by whether unpacking set a start-up path through
			// OpenDbFileAction.
			var runner = new PackingRunner(uiGlobal) {
				OpenDbFileAction = settingPath => AppData.ArgStartUpFilePath = settingPath,
			};
			runner.Unpack(null, packFilePath);

			return ! string.IsNullOrEmpty(AppData.ArgStartUpFilePath);
		}

		// ===============

		private void OpenThanksPageWhenFirstUse() {
			// Reads and clears the first-use flag in one update, returning true so the change is
			// saved. This way the page opens once only.
			var openFirstUseThanksPage = false;
			AppData.UpdateAppAction(content => {
				openFirstUseThanksPage = content.OpenFirstUseThanksPage;
				if ( ! content.OpenFirstUseThanksPage) {
					return false;
				}
				content.OpenFirstUseThanksPage = false;
				return true;
			});

			if (openFirstUseThanksPage) {
				var webPage = new WebPageHelper(_uiGlobal);
				webPage.JumpEventPage("first");
			}
		}

		// ==================================================

		[CanBeNull]
		private static IBrirarelCustom GetCustomObj(string customCodeName) {
			// The code has the form assembly:type[:arg]. For example, A:N.T:x loads type N.T from
			// assembly A and passes x to a string constructor. A parameterless constructor is
			// tried second. With no third part, null is passed. Fewer than two parts, a missing
			// type, any thrown error, or an object that is not the custom interface all give null.
			if (string.IsNullOrEmpty(customCodeName)) {
				return null;
			}

			var names = customCodeName.Split(':');
			if (names.Length < 2) {
				return null;
			}

			var assemblyName = names[0];
			var typeQualifiedName = names[1];
			var arg = names.Length > 2 ? names[2] : null;

			try {
				var customType = Assembly.Load(assemblyName).GetType(typeQualifiedName);

				var constructor1 = customType.GetConstructor(new[] { typeof(string) });
				if (constructor1 != null) {
					return constructor1.Invoke(new object[] { arg }) as IBrirarelCustom;
				}

				var constructor2 = customType.GetConstructor(Type.EmptyTypes);
				if (constructor2 != null) {
					return constructor2.Invoke(null) as IBrirarelCustom;
				}

				return null;

			} catch (Exception) {
				return null;
			}
		}


		// ==================================================

		public static bool ExistsTempDir(string name, int processId) {
			// Temp folders live at system temp, then name, then the process id.
			var rootDir = Path.Combine(Path.GetTempPath(), name);
			return Directory.Exists(Path.Combine(rootDir, processId.ToString()));
		}

		/// <summary>
		/// Creates the root folder, removes stale folders and records this process's path. Cleanup
		/// errors are only logged, while IO or access errors on the root return false.
		/// </summary>
		public static bool RemakeTempDir(string name) {
			try {
				var process = Process.GetCurrentProcess();
				var processId = process.Id;
				var processName = process.ProcessName;
				var rootDir = Path.Combine(Path.GetTempPath(), name);
				Directory.CreateDirectory(rootDir);

				try {
					CleanUpTempDirs(rootDir, processId, processName);
				} catch (Exception e) {
					App.WriteErrorLog($"RemakeTempDir: clean up error: \"{rootDir}\"", e);
				}

				var tempDir = Path.Combine(rootDir, processId.ToString());
				AppData.TempDirInfo.Set(tempDir);
				return true;
			} catch (IOException) {
			} catch (UnauthorizedAccessException) {
			}
			return false;
		}

		private static void CleanUpTempDirs([CanBeNull] string baseDir, int processId, string processName) {
			// Only folders named by an integer are handled. A folder matching this process's id is
			// always removed; others are removed only when TempDirInfo reports them not in use.
			foreach (var dir in Directory.GetDirectories(baseDir)) {
				var name = Path.GetFileName(dir);
				if (name == null || !int.TryParse(name, out var dirPid)) {
					continue;
				}

				var shouldRemove = dirPid == processId;
				if (!shouldRemove) {
					if (!TempDirInfo.IsInUse(dir)) {
						shouldRemove = true;
					}
				}

				if (shouldRemove) {
					FileUtility.SafeDeleteDirectory(dir);
				}
			}
		}


		// ==================================================

		[CanBeNull]
		private static Restriction GetRestriction(bool serverCheck, ref bool hasConnectError) {
			// Without valid license data the standard restriction is returned. With serverCheck,
			// the server copy of the PC property is fetched. If that copy differs, it replaces the
			// local one and the loop validates its license code again. serverCheck is cleared on
			// the first pass, so there are at most two passes.
			try {
				var pcProperty = AppData.GetPcProperty();

				PcProperty serverPcProperty;
				bool isRepeat;
				OptionArg[] optionArgs;
				do {
					isRepeat = false;
					var lData = GetValidLData(pcProperty.LicenseCode);
					if (lData == null || lData.License.IsEmpty) {
						return Restriction.GetStandard();
					}

					if (serverCheck) {
						serverCheck = false;
						serverPcProperty = GetServerPcProperty(lData.Terminal, pcProperty, ref hasConnectError);
						if (serverPcProperty != null) {
							pcProperty = serverPcProperty;
							isRepeat = true;
						}
					}
				} while (isRepeat);

				var restriction = Restriction.GetPro();
				optionArgs = pcProperty.GetValidOptionArgs();
				restriction.SetOptions(optionArgs);
				return restriction;
			} catch (UnknownOptionException) {
				return null;
			}
		}
		
		/// <summary>
		/// Returns the server property only when its serialized form differs from the current one,
		/// and saves it first. An equal property gives null without an error, and a null reply sets
		/// hasConnectError.
		/// </summary>
		[CanBeNull]
		private static PcProperty GetServerPcProperty(TerminalId terminalId, PcProperty currentPcProperty, ref bool hasConnectError) {
			PcProperty serverPcProperty = null;

			serverPcProperty = LicenseApiHelper.ReceivePcProperty(terminalId);

			if (serverPcProperty != null)
			{
				if (!JsonUtility.SerializingCompare(currentPcProperty, serverPcProperty))
				{
					AppData.UpdatePcProperty(savedProp => {
						serverPcProperty.CopyTo(savedProp);
						return true;
					});
					return serverPcProperty;
				}
			}
			else {
				hasConnectError = true;
			}
			
			return null;
		}

		/// <summary>
		/// Returns null when the code does not parse, the terminal id is empty, or the data is not
		/// valid for this terminal.
		/// </summary>
		[CanBeNull]
		internal static LData GetValidLData(string code) {
			var lData = LData.Parse(code);
			if (lData == null) return null;

			// 契約IDは端末IDとセット
			var terminalId = AppData.GetTermData().Terminal;
			if (terminalId.IsEmpty) return null;

			if (!lData.IsValid(terminalId)) return null;

			return lData;
		}

		/// <summary>
		/// Returns true only when an update is accepted, after which StartInternal exits. Because
		/// IsDownloadOnly is true, accepting opens the download page.
		/// </summary>
		private static bool VerUpProcess(Action staredAction, [CanBeNull] VersionUpdater versionUpdater, BrowserAccess browserAccess) {
			if (versionUpdater == null) {
				return false;
			}
			// 先に保存する。ちょっとでもライセンスサーバーへの問い合わせの回数を減らす。
			AppData.UpdatePcConfig((PcConfig config) => {
				config.LastVerCheckDateTime = DateTime.Now;
				return true;
			});

			if (!versionUpdater.CanUpdate(true)) {
				return false;
			}
			staredAction();

			if (!versionUpdater.ShouldUpdate(IsDownloadOnly, browserAccess)) {
				return false;
			}

			if (IsDownloadOnly)
				new WebPageHelper(browserAccess).OpenDownload();
			else
				versionUpdater.StartUpdate();

			return true;
		}


		// ==================================================

		public static void ApplyTheme() {
			// Applies the fifth entry of the theme list, so the list needs at least five entries.
			WpfTheme.GetInstance(Application.Current.Resources).Change(((IReadOnlyList<ThemeInfo>)WpfTheme.InfoList)[4]);
		}


		// ==================================================

		private static void InitializeLogger(Thread dispatcherThread) {
			// Turns off time and span output on the root logger and ties logging to the UI thread.
			Logger.Root.Time = false;
			Logger.Root.Span = false;
			Logger.SetDispatcher(dispatcherThread);
		}


		// =============

		private static void OutputVersionFile(string path) {
			// A file whose first line already equals the version is left as it is; otherwise the
			// file is rewritten. Errors are only shown, so CheckBuiltFiles still runs.
			try {
				var prodVer = AppData.ProductVersion.ToString();
				if (File.Exists(path)) {
					var ver = File.ReadLines(path).FirstOrDefault();
					if (ver != null && prodVer == ver.Trim()) {
						return;
					}
				}
				File.WriteAllText(path, prodVer + "\r\n2\r\n");

			} catch (Exception e) {
				MessageBox.Show("エラー：" + e.Message, MainInfo.AppName);
			}
		}

		// ============================================

		private static readonly string[] ForbiddenFiles =
			(new List<string>(ContractInfo.DllNames) {
				"DbWebCore.dll",
				"SslWebLib.dll",
				"WebServerCommon.dll",
			}).ToArray();
		
		/// <summary>
		/// Fails on the first listed DLL found in the app folder and reports it on the console and
		/// in a dialog.
		/// </summary>
		private static bool CheckBuiltFiles() {
			var dir = AppData.AppDir;
			foreach (var fileName in ForbiddenFiles) {
				var filePath = Path.Combine(dir, fileName);
				if (File.Exists(filePath)) {
					Console.WriteLine($"禁止ファイルが存在: {filePath}");
					MessageBox.Show($"生成物に存在してはいけないファイルが存在します。\n{filePath}");
					return false;
				}
			}
			return true;
		}


		// ==================================================

		private void AppSessionEnding(object sender, SessionEndingCancelEventArgs e) {
			// Goes through RunExit so IsSessionEnding is set and the session-ending exit code is
			// used.
			RunExit(App.ExitSessionEnding);
		}

		/// <summary>
		/// App.ShouldSaveData decides from the exit code whether data is saved or discarded. Then
		/// finalAction runs and the process ends, so this never returns.
		/// </summary>
		public void RunExit(int exitCode, Action finalAction = null) {
			if (exitCode == App.ExitSessionEnding) {
				((IApp)Application.Current).IsSessionEnding = true;
			}

			var doSave = App.ShouldSaveData(exitCode);
			ExitInternal(doSave, finalAction);
			Environment.Exit(exitCode);
		}

		/// <summary>
		/// Once ExitInternal has run, _uiGlobal is null, so a later call returns at once.
		/// </summary>
		private void AppExit(object sender, ExitEventArgs e) {
			// 予期せぬ終了などがあったときにもここに来る。
			ExitInternal(true, null);
		}

		/// <summary>
		/// End statistics are read before Close or Abort because both clear _uiGlobal. When no
		/// UiGlobal was ever built, nothing is saved and the temp folder stays. Errors from
		/// finalAction and from deleting the temp folder are swallowed so the exit completes.
		/// </summary>
		private void ExitInternal(bool shouldSaveData, [CanBeNull] Action finalAction) {
			if (_uiGlobal == null) {
				return;
			}

			var endAppData = GetEndAppData(_uiGlobal);
			if (shouldSaveData) {
				Close();
			} else {
				Abort();
			}
			AppData.SaveEndAppData(endAppData, true);

			try {
				finalAction?.Invoke();
			} catch {
			}

			// 最後に Temp を削除する。
			try {
				AppData.TempDirInfo.Delete();
			} catch {
			}
		}

		/// <summary>
		/// Returns null in demo mode or with no container or DB. Otherwise it counts tables and
		/// records under the DB access lock.
		/// </summary>
		[CanBeNull]
		public static EndAppData GetEndAppData(UiGlobal uiGlobal) {
			if (AppData.IsDemo || uiGlobal == null || !uiGlobal.HasContainer) {
				return null;
			}

			var db = uiGlobal.Db;
			if (db == null) {
				return null;
			}

			using (db.BeginAccessLock()) {
				return new EndAppData {
					TableCount = db.TableIds.Length,
					RecordTotalCount = db.GetRecordCount(),
					IsShareDb = db.IsShare(),
				};
			}
		}


		// ==================================================

		private void Close() {
			if (_uiGlobal != null) {
				_uiGlobal.Dispose();
				_uiGlobal = null;
			}
		}

		/// <summary>
		/// Abort is the no-save counterpart of Close, and both clear the field.
		/// </summary>
		private void Abort() {
			if (_uiGlobal != null) {
				_uiGlobal.Abort();
				_uiGlobal = null;
			}
		}


		// ==================================================

		private UiGlobal _uiGlobal;
		/// <summary>
		/// This is set only after Show, so errors raised earlier pass null as the error window
		/// owner.
		/// </summary>
		private MainWindow _mainWindow;
	}
}
