using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace UtilitiesLib.Net {
	/// <summary>設定に従ってブラウザでURLを開く。起動中・インストール済みのブラウザも調べる</summary>
	public class BrowserAccess {
		private static readonly BrowserType[] KnownBrowsers = { BrowserType.Edge, BrowserType.Chrome, BrowserType.Firefox, BrowserType.Opera };

		public BrowserSetting Setting { get; set; } = new BrowserSetting();

		/// <summary>URLを開く。成功ならnull、失敗なら利用者に示すエラー文</summary>
		public string? OpenBrowser(string url) {
			var setting = Setting;
			try {
				switch (setting.Type) {
					case BrowserType.OsStandard:
					case BrowserType.NotSet:
						// NotSet behaves like OsStandard: the shell chooses which program opens
						// the URL.
						Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
						return null;
					case BrowserType.Custom:
						// A null or empty path is rejected here, before Process.Start can throw.
						if (string.IsNullOrEmpty(setting.CustomBrowserPath)) return "ブラウザのパスが設定されていません。";
						return Start(setting.CustomBrowserPath!, setting.BrowserArgs, url);
					default:
						// This branch handles Edge, Chrome, Firefox and Opera, which are looked up
						// under the standard install folders.
						var path = FindExecutable(setting.Type);
						if (path == null) return CommonData.NameAttribute.GetName(setting.Type) + " が見つかりません。";
						return Start(path, setting.BrowserArgs, url);
				}
			} catch (Win32Exception e) {
				return "ブラウザを起動できませんでした。(" + e.Message + ")";
			} catch (FileNotFoundException e) {
				return "ブラウザを起動できませんでした。(" + e.Message + ")";
			}
		}

		private static string? Start(string path, string? args, string url) {
			// The URL is always quoted, so spaces stay inside one argument. Example: args
			// "--new-window" gives --new-window "url".
			var arguments = string.IsNullOrEmpty(args) ? "\"" + url + "\"" : args + " \"" + url + "\"";
			// Without the shell, path must name an executable that can be started directly.
			Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false });
			return null;
		}

		/// <summary>いま起動しているブラウザ</summary>
		public BrowserType[] GetOpenedBrowsers() {
			// Names are compared case-insensitively. A process whose name can no longer be read
			// counts as "", which matches no browser.
			var running = new HashSet<string>(Process.GetProcesses().Select(GetProcessName), StringComparer.OrdinalIgnoreCase);
			return KnownBrowsers.Where(type => running.Contains(GetProcessName(type))).ToArray();
		}

		/// <summary>インストールされているブラウザ</summary>
		public BrowserType[] GetInstalledBrowsers() => KnownBrowsers.Where(type => FindExecutable(type) != null).ToArray();

		private static string GetProcessName(Process process) {
			try {
				return process.ProcessName;
			} catch (InvalidOperationException) {
				return "";
			}
		}

		private static string GetProcessName(BrowserType type) => type switch {
			BrowserType.Edge => "msedge",
			BrowserType.Chrome => "chrome",
			BrowserType.Firefox => "firefox",
			BrowserType.Opera => "opera",
			_ => "",
		};

		/// <summary>既定のインストール先から実行ファイルを探す。見つからなければnull</summary>
		private static string? FindExecutable(BrowserType type) {
			var relative = type switch {
				BrowserType.Edge => @"Microsoft\Edge\Application\msedge.exe",
				BrowserType.Chrome => @"Google\Chrome\Application\chrome.exe",
				BrowserType.Firefox => @"Mozilla Firefox\firefox.exe",
				BrowserType.Opera => @"Opera\launcher.exe",
				_ => null,
			};
			if (relative == null) return null;
			// Roots are tried in this order and the first existing file wins. Special folders that
			// resolve to "" are skipped.
			var roots = new[] {
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
			};
			return roots.Where(root => !string.IsNullOrEmpty(root))
				.Select(root => Path.Combine(root, relative))
				.FirstOrDefault(File.Exists);
		}
	}
}
