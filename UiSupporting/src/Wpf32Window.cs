/*
 * Adapts a WPF Window to the Windows Forms IWin32Window, so the Windows Forms MessageBox can use
 * it as owner; the handle is read once, at construction.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace UiSupporting {
	/// <summary>
	/// MessageBoxのWPFウィンドウ用ラッパー
	/// </summary>
	/// <remarks>
	/// https://stackoverflow.com/a/43360080
	/// </remarks>
	public class Wpf32Window : System.Windows.Forms.IWin32Window {
		public IntPtr Handle { get; }

		public Wpf32Window(Window window) {
			var windowInteropHelper = new WindowInteropHelper(window);
			Handle = windowInteropHelper.Handle;
		}
	}
}
