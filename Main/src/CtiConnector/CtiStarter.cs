/*
 * Starts the CTI connector process and owns its app-wide lifecycle and persisted settings.
 * StartInternal sets global app info, hands control to an already running copy if one exists,
 * prepares folders, theme and the tray icon, loads phone-number and postcode lookup data, builds
 * the UiGlobal and MainContainer, applies the saved CTI setting and opens CtiConnectorWindow.
 * Settings are kept as app.json (residency) and cti.json (CTI setting) in the program data folder.
 * Exit sets a flag that stops further CTI saves, disposes UI state, deletes the temp folder and
 * terminates with Environment.Exit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using CommonData;
using DataStructure;
using DataStructure.Config;
using InfoBase;
using Main.Cti;
using Main.Data;
using UiSupporting;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;
using UtilitiesLib.Net;

namespace Main.CtiConnector {
	public class CtiStarter {
		private static readonly VersionInfo Version = new VersionInfo (1, 1, 0);
		private const string DefaultAppName = "CTIコネクタ";
		private const string AppFolderName = "CTI-Conn";
		private const string AppTitleFile = "title.txt";
		private const string TempDirName = "~cti_conn";

		public Icon TrayIcon { get; private set; }
		private UiSupporting.UiGlobal _uiGlobal;

		private static string AppSettingPath => Path.Combine (AppData.ProgramDataDir, "app.json");
		private static string CtiSettingPath => Path.Combine (AppData.ProgramDataDir, "cti.json");

		public void Start(Application application, Action staredAction) {
			try {
				this.StartInternal(application, staredAction);
			} catch(Exception ex) {
				// Shows the exception type and message, then rethrows so the caller still sees the
				// failure.
				MessageBox.Show("予期せぬエラーが発生しました。\n" + ex.GetType().Name + ": " + ex.Message);
				throw;
			}
		}

		public void StartInternal(Application application, Action staredAction) {
			MainInfo.AppFolderName = AppFolderName;
			AppData.ProductVersion = Version;
			App.SetSetupInfo (null); //親プロセスが Setup.exe なのを避けるため

			var appTitle = ReadTitle ();
			MainInfo.AppName = appTitle;

			// On both early exits the started callback is invoked before the process ends with a
			// distinct exit code.
			if (CheckAndSwitchOtherProcess()) {
				// ReSharper disable once AssignNullToNotNullAttribute
				staredAction.Invoke ();
				RunExit(App.ExitAlreadyOpened);
				return;
			}

			bool remakeTempOk = Starter.RemakeTempDir(TempDirName);
			if (!remakeTempOk) {
				// ReSharper disable once AssignNullToNotNullAttribute
				staredAction.Invoke();
				MessageBox.Show("作業フォルダの準備に失敗しました。\n" + AppData.TempDirInfo.TempDir, appTitle);
				RunExit(App.ExitTempDirError);
				return;
			}

			PrepareDir(AppData.UserDataDir);

			#region テーマ
			Starter.ApplyTheme();
			UiDefs.SetupUICulture();

			this.TrayIcon = GetTrayIcon(application);
			#endregion テーマ

			AppData.StartUpSharedInfo ();

			var dispatcher = application.Dispatcher;
			var restriction = Restriction.GetCtiConnector ();

			string telFile = Path.Combine (AppData.ContentsDir, "TelNo.dat");
			var splitter = TelNoSplitter.Load (telFile);

			string zipfile = Path.Combine (AppData.ContentsDir, "ZipCode.dat");
			var zipCodeLookup = ZipCodeLookup.Load (zipfile);

			this._uiGlobal = new UiGlobal (appTitle, dispatcher, restriction, splitter, 
				(str) => zipCodeLookup.GetAddress (ShortTextFormatter.NormalizeCode (str)),
				null) {
				WriteErrorLogAction = App.WriteErrorLog,
			};
			// Must come after the UiGlobal exists, because the container is attached to it and set
			// up through it before the CTI manager is read.
			var container = new MainContainer (null, restriction, splitter, this._uiGlobal.WindowChecker, false
				, null, null, null);
			this._uiGlobal.SetContainer (container);
			container.SetupUi (this._uiGlobal);

			var ctiManager = container.CtiManager;
			var setting = LoadCtiSetting (container.Db);
			// Applied to loaded and default settings alike before the manager receives them; every
			// later save by the manager writes cti.json.
			Cti.CtiSettingData.AdjustForCtiConnector (setting);
			ctiManager.SetSetting (setting);
			ctiManager.SettingDataSaved += (a, b) => {
				this.SaveCtiSetting(ctiManager);
			};
			var window = new CtiConnectorWindow (this._uiGlobal, staredAction, this);
			application.MainWindow = window;
			window.Show ();
		}

		private static string ReadTitle() {
			// Read from the shared CommonApplicationData program folder. An empty file yields an
			// empty title, not the default; only an IOException falls back to the default name.
			string file = Path.Combine (MainInfo.GetProgramDataDir (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)), AppTitleFile);

			try {
				var lines = File.ReadAllText (file) ?? "";
				return lines.Trim ();
			} catch (IOException) {
			}

			return DefaultAppName;
		}

		public static void SaveTitle(string title) {
			string file = Path.Combine (AppData.ProgramDataDir, AppTitleFile);
			File.WriteAllText (file, title);
		}

		private static void PrepareDir(string dir) {
			if (!Directory.Exists (dir)) {
				Directory.CreateDirectory (dir);
			}
		}

		private static bool CheckAndSwitchOtherProcess() {
			var self = Process.GetCurrentProcess();
			string name = self.ProcessName;
			string path = self.MainModule.FileName;

			// A process with the same name counts as a running copy only if it is not this one,
			// runs from the same executable path and has its temp folder. Any error while
			// inspecting it, such as denied access to MainModule, skips that process.
			foreach (var p in Process.GetProcessesByName(name)) {
				try {
					if (p.Id == self.Id) {
						continue;
					} else if (p.MainModule.FileName != path) { // 同名かつ異なるフォルダにある場合は無視。

						continue;
					} else if (!Starter.ExistsTempDir(TempDirName, p.Id)) {
						continue;
					}
				} catch {
					continue;
				}
				// The first match is asked through shared info to bring its main window forward,
				// and true tells the caller to exit.
				SharedInfo.UseSharedInfo(p.Id, (info) => {
					//実行権利を渡す
					info.ActivateMainWindow();
				});
				//二重起動させない動作
				return true;
			}
			return false;
		}

		private static Icon GetTrayIcon(Application application) {
			var assembly = Assembly.GetAssembly (application.GetType ());
			return App.GetManifestResourceIcon(assembly, "CtiConnector.Resource.TrayCtiConnector.ico");
		}

		private static CtiSettingData LoadCtiSetting(IDatabase db) {
			var data = JsonUtility.LoadObject<CtiSettingDataContent>(CtiSettingPath, false);
			if (data != null) {
				return CtiSettingDataContent.GetSetting(data, db);
			}
			// With no readable cti.json, a fresh setting with AutoConnect turned on is used.
			return new CtiSettingData {
				AutoConnect = true,
			};
		}

		/// <summary>
		/// Set by Exit; after that, SaveCtiSetting does nothing, so settings-saved events raised
		/// during shutdown do not write cti.json.
		/// </summary>
		private bool _exiting;

		private void SaveCtiSetting(CtiManager ctiManager) {
			if (this._exiting) {
				return;
			}
			JsonUtility.SaveObject(CtiSettingDataContent.GetContent(ctiManager.CtiSettingData), CtiSettingPath, false);
		}

		public void LoadAppSetting(CtiConnectorWindow ctiWindow) {
			// A missing or unreadable app.json gives a default content, so residency starts from
			// that default.
			CtiConnectorContent data = JsonUtility.LoadObject<CtiConnectorContent>(AppSettingPath, false) ?? new CtiConnectorContent ();
			ctiWindow.IsResident = data.IsResident;
		}

		public void SaveAppSetting(CtiConnectorWindow ctiWindow) {
			var content = new CtiConnectorContent {
				IsResident = ctiWindow.IsResident,
			};
			JsonUtility.SaveObject(content, AppSettingPath, false);
		}

		public void Exit () {
			this._exiting = true;
			this._uiGlobal?.Dispose();
			AppData.TempDirInfo.Delete();
			RunExit (App.ExitNormal);
		}

		private static void RunExit(int exitCode) {
			// Terminates the process at once; no code after a RunExit call runs.
			Environment.Exit(exitCode);
		}
	}
}
