using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Brirarel;
using Main.Data;
using UtilitiesLib;
using UtilitiesLib.IO;

namespace Main
{
	public class App : Application, IApp
	{
		public App()
		{
			string[] commandLineArgs = Environment.GetCommandLineArgs();
			if (commandLineArgs.Length <= 1)
			{
				Environment.Exit(0);
				return;
			}
			base.Startup += this.AppStartup;
		}

		public static App GetCurrent()
		{
			return Current as App;
		}

		public IStarter Starter { get; set; }

		public bool IsSessionEnding { get; set; }

		public static bool ShouldSaveData(int exitCode)
		{
			return exitCode == ExitNormal || exitCode == ExitSessionEnding || exitCode == ExitDebugExit;
		}

		private void AppStartup(object sender, StartupEventArgs e)
		{
			Action afterStartAction = delegate()
			{
			};
			new Starter().Start(this, afterStartAction);
		}

		public static void RunExit(int exitCode, Action finalAction = null)
		{
			IApp app = Current as IApp;
			if (app == null)
			{
				Environment.Exit(exitCode);
				return;
			}
			IStarter starter = app.Starter;
			if (starter == null)
			{
				return;
			}
			starter.RunExit(exitCode, finalAction);
		}

		public static string GetErrorTextPath()
		{
			string userDataDir = AppData.UserDataDir;
			if (string.IsNullOrEmpty(userDataDir))
			{
				return null;
			}
			return Path.Combine(userDataDir, "error.txt");
		}

		public static void SetSetupInfo(DataFileLock dataFileLock)
		{
			if (dataFileLock == null)
			{
				App.SetupInfo = "null";
				return;
			}
			if (dataFileLock.ShareDbId.IsEmpty)
			{
				App.SetupInfo = "standalone";
				return;
			}
			App.SetupInfo = string.Format("s-{0}", dataFileLock.ShareDbId);
		}

		public static Icon GetManifestResourceIcon(Assembly assembly, string name)
		{
			int num = 500;
			for (int i = 0; i < 3; i++)
			{
				if (i > 0)
				{
					Thread.Sleep(num);
					num *= 2;
				}
				using (Stream manifestResourceStream = assembly.GetManifestResourceStream(name))
				{
					try
					{
						if (manifestResourceStream != null)
						{
							return new Icon(manifestResourceStream);
						}
						App.WriteErrorLog("not found manifest resource: " + name, null);
					}
					catch (Win32Exception ex)
					{
						App.WriteErrorLog(string.Concat(new string[] { "manifest resource error(", name, "): ", ex.GetType().Name, ": ", ex.Message }), null);
					}
				}
			}
			return null;
		}

		public static void WriteErrorLog(string title, Exception exception = null)
		{
			lock (App.LogLock)
			{
				try
				{
					string errorTextPath = App.GetErrorTextPath();
					if (string.IsNullOrEmpty(errorTextPath))
					{
						return;
					}
					App.ReduceFile(errorTextPath);
					StringBuilder stringBuilder = new StringBuilder();
					stringBuilder.AppendFormat("ERROR Ver.{0} start:{1} ({2})\r\n", AppData.ProductVersion, AppData.StartupTime, App.SetupInfo);
					stringBuilder.AppendFormat("StartUp: {0}\r\n", AppData.CurrentStartUpFilePath);
					stringBuilder.AppendFormat("Title: {0} ({1})\r\n", title, DateTime.Now);
					UnexpectedException ex = exception as UnexpectedException;
					if (ex != null)
					{
						if (!string.IsNullOrEmpty(ex.Operation))
						{
							stringBuilder.AppendFormat("Operation: {0}\r\n", ex.Operation);
						}
						string text = ((ex.Information != null) ? ex.Information.ToString() : null);
						if (!string.IsNullOrEmpty(text))
						{
							stringBuilder.AppendFormat("Info: {0}\r\n", text);
						}
					}
					for (Exception ex2 = exception; ex2 != null; ex2 = ex2.InnerException)
					{
						stringBuilder.AppendFormat("{0}: {1}\r\n", ex2.GetType().Name, ex2.Message);
						string stackTrace = ex2.StackTrace;
						if (!string.IsNullOrEmpty(stackTrace))
						{
							stringBuilder.AppendFormat(stackTrace + "\r\n", Array.Empty<object>());
						}
					}
					stringBuilder.AppendFormat("\r\n", Array.Empty<object>());
					File.AppendAllText(errorTextPath, stringBuilder.ToString());
				}
				catch (Exception)
				{
				}
			}
		}

		private static void ReduceFile(string path)
		{
			try
			{
				if (!File.Exists(path))
				{
					return;
				}
				FileInfo fileInfo = new FileInfo(path);
				if (fileInfo.LastWriteTime.AddDays(1.0) < DateTime.Now)
				{
					File.Delete(path);
				}
				else if (fileInfo.Length > 512000L)
				{
					string text = path + ".new";
					FileUtility.SafeDeleteFile(text);
					using (Stream stream = FileUtility.OpenInputStream(path))
					{
						using (Stream stream2 = FileUtility.OpenOutputStream(text))
						{
							byte[] array = new byte[102400];
							stream.Position = fileInfo.Length - (long)array.Length;
							stream.Read(array, 0, array.Length);
							stream2.Write(array, 0, array.Length);
						}
					}
					FileUtility.SafeDeleteFile(path);
					File.Move(text, path);
				}
			}
			catch (Exception)
			{
			}
		}

		public static System.Windows.Media.Brush GetReadOnlyBackgroundBrush()
		{
			System.Windows.Media.Brush brush;
			if ((brush = App._readOnlyBackgroundBrush) == null)
			{
				brush = (App._readOnlyBackgroundBrush = App.FindResource<System.Windows.Media.Brush>("TextBoxReadOnlyBackgroundBrush"));
			}
			return brush;
		}

		private static T FindResource<T>(object key) where T : class
		{
			return Current.TryFindResource(key) as T;
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "10.0.11.0")]
		public void InitializeComponent()
		{
			if (this._contentLoaded)
			{
				return;
			}
			this._contentLoaded = true;
			Uri uri = new Uri("/Main;component/app.xaml", UriKind.Relative);
			Application.LoadComponent(this, uri);
		}

		[STAThread]
		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "10.0.11.0")]
		public static void Main()
		{
			App app = new App();
			app.InitializeComponent();
			app.Run();
		}

		public const int ExitNormal = 0;

		public const int ExitSessionEnding = 1;

		public const int ExitAlreadyOpened = 2;

		public const int ExitCannotLoadDb = 3;

		public const int ExitUnknownOption = 4;

		public const int ExitTempDirError = 5;

		public const int ExitShareDbError = 6;

		public const int ExitFatalDbError = 7;

		public const int ExitStartError = 8;

		public const int ExitUnexpectedError = 9;

		public const int ExitTestDataError = 101;

		public const int ExitDebugExit = 102;

		public const int ExitFileCheckError = 103;

		private static readonly object LogLock = new object();

		private static System.Windows.Media.Brush _readOnlyBackgroundBrush;

		private bool _contentLoaded;

		private static string SetupInfo { get; set; } = "---";
	}
}
