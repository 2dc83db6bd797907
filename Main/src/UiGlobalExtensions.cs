/*
 * Adds UI helpers to UiGlobal: a modal PRO-only notice, web page shortcuts that build a new
 * WebPageHelper on each call, and message helpers that fall back to the console or turn a web API
 * response into a success flag.
 */
using DataStructure;
using Brirarel;
using Main.Data;
using Main.Net;
using Main.Restricting;
using Main.Tools;
using UtilitiesLib;
using UiSupporting;
using System;
using System.Windows;
using WebApiCommon;
using WebApiCommon.Help;
using JetBrains.Annotations;

namespace Main {
	public static class UiGlobalExtensions {
		public static void ShowRestrictionPro(this UiGlobal uiGlobal, string title, [CanBeNull] Window owner = null) {
			// The dialog is modal, and an owner is set only when one is given.
			var window = new RestrictionMessageBox(uiGlobal, "この機能は Brirarel PRO でのみご利用出来ます。\nご利用するにはアップグレードが必要です。", title);
			if (owner != null) {
				window.Owner = owner;
			}
			window.ShowDialog();
		}

		public static WebPageHelper GetWebPage(this UiGlobal uiGlobal) {
			return new WebPageHelper(uiGlobal);
		}

		public static void JumpWebPage(this UiGlobal uiGlobal, string url) {
			uiGlobal.GetWebPage().JumpWebPage(url);
		}

		public static Action GetJumpWebPageAction(this UiGlobal uiGlobal, string url) {
			return () => {
				uiGlobal.JumpWebPage(url);
			};
		}

		public static MessageBoxResult ShowMessageSafe(
			[CanBeNull] this UiGlobal uiGlobal, string msg, string caption = null,
			MessageBoxButton button = MessageBoxButton.OK) {

			// With no UiGlobal, the message goes to the console with the caption in parentheses,
			// for example "Message: Saved (Backup)", and None is returned.
			if (uiGlobal != null) {
				return uiGlobal.ShowMessage(msg, caption, button, owner: null);

			} else {
				var extracaption = string.IsNullOrEmpty(caption) ? "" : $" ({caption})";
				Console.WriteLine("Message: " + msg + extracaption);

				return MessageBoxResult.None;
			}
		}

		/// <summary>
		/// Returns true when a response exists and has no error. A warning is shown but still
		/// counts as success.
		/// </summary>
		public static bool ProcessResponse([CanBeNull] this UiGlobal uiGlobal, [CanBeNull] WebApiResponse response, [CanBeNull] string caption = null) {
			if (response == null) {
				uiGlobal.ShowMessage("通信エラーです。しばらくしてから再度実行して下さい。", caption, MessageBoxButton.OK, null);
				return false;
			}

			if (response.HasError) {
				uiGlobal.ShowMessage("エラーです。" + response.Error, caption, MessageBoxButton.OK, null);
				return false;
			}

			if (response.HasWarning) {
				uiGlobal.ShowMessage(response.Warning, caption, MessageBoxButton.OK, null);
			}

			return true;
		}
	}
}
