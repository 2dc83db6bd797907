/*
 * Opens the product's web pages in an external browser through a redirect page. The redirect page
 * receives the URL-encoded target and this PC's code. When built with a UiGlobal, browser opening
 * and messages go through it. With only a BrowserAccess, errors are shown in a plain message box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using JetBrains.Annotations;
using UiSupporting;
using UtilitiesLib.Net;
using Main.Data;

namespace Main.Net
{
	[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
	public class WebPageHelper
	{
		private readonly UiGlobal _uiGlobal;
		private readonly BrowserAccess _browserAccess;

		public WebPageHelper(UiGlobal uiGlobal)
		{
			_uiGlobal = uiGlobal;
			_browserAccess = uiGlobal.BrowserAccess;
		}

		/// <summary>
		/// Leaves the UiGlobal null, so Open and ShowMessage take their fallback paths.
		/// </summary>
		public WebPageHelper(BrowserAccess browserAccess)
		{
			_browserAccess = browserAccess;
		}

		public void OpenRoot()
		{
			JumpWebPage("https://www.db-tool.example/");
		}

		public void OpenHelp()
		{
			JumpWebPage("https://www.db-tool.example/i/");
		}

		public void OpenFirstStep()
		{
			JumpWebPage("https://www.db-tool.example/i/first/");
		}

		public void OpenDownload()
		{
			JumpWebPage("https://www.db-tool.example/_download/");
		}

		public void OpenContact()
		{
			JumpWebPage("https://www.db-tool.example/contact/");
		}

		public void OpenUpgrade()
		{
			JumpWebPage("https://www.db-tool.example/free/upgrade/");
		}

		public void OpenHistory()
		{
			JumpWebPage("https://www.db-tool.example/_history/");
		}

		public void OpenShareStep()
		{
			JumpWebPage("https://www.db-tool.example/_share_step/");
		}

		public void OpenWin10Font()
		{
			JumpWebPage("https://www.db-tool.example/_win10font/");
		}

		public void OpenLicenseReissue()
		{
			JumpWebPage("https://ssl.db-tool.example/home/reissue/");
		}

		public void OpenFunctionRequest(string id)
		{
			JumpWebPage("https://ssl.db-tool.example/function/info/" + id);
		}

		/// <summary>
		/// The target goes in the u parameter, URL-encoded so its own query and slashes survive.
		/// The PC code goes unencoded in p.
		/// </summary>
		public void JumpWebPage(string url)
		{
			var builder = new UriBuilder("https://ssl.db-tool.example/url/");
			var list = new List<string>
			           {
			           "u=" + System.Web.HttpUtility.UrlEncode(url),
			           "p=" + AppData.PcId.Code,
			           };

			builder.Query = string.Join("&", list);
			Open(builder);
		}

		/// <summary>
		/// An empty PC code is replaced by a fixed segment, so the path never has an empty part
		/// between slashes.
		/// </summary>
		public void JumpEventPage(string eventName)
		{
			var s = AppData.PcId.Code;
			if (string.IsNullOrEmpty(s))
			{
				s = "p";
			}

			var builder = new UriBuilder("https://ssl.db-tool.example/url/event/" + s + "/");
			var list = new List<string>
			           {
			           "type=" + eventName,
			           };

			builder.Query = string.Join("&", list);
			Open(builder);
		}

		/// <summary>
		/// 外部ブラウザを開く。
		/// </summary>
		private void Open(UriBuilder uri)
		{
			if (_uiGlobal != null)
			{
				_uiGlobal.OpenBrowser(uri.ToString());
				return;
			}

			var ret = _browserAccess.OpenBrowser(uri.ToString());
			if (ret != null)
			{
				ShowMessage(ret, "エラー");
			}
		}

		private void ShowMessage(string msg, string caption)
		{
			if (_uiGlobal == null)
			{
				MessageBox.Show(msg, caption);
				return;
			}

			_uiGlobal.ShowMessage(msg, caption, MessageBoxButton.OK, null);
		}
	}
}
