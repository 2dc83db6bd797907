/*
 * Declares user32 imports for reading and setting window longs and posting messages, plus a helper
 * that broadcasts a monitor-power system command.
 */
using System;
using System.Runtime.InteropServices;

namespace UiSupporting {
	public static class Win32Api {
		[DllImport("user32.dll", EntryPoint = "GetWindowLong")]
		public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll", EntryPoint = "SetWindowLong")]
		public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

		[DllImport("user32.dll", EntryPoint = "PostMessage")]
		public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// PostMessage queues the command and returns without waiting for any window to handle it.
		/// </summary>
		public static void WakeupDisplay() {
			// PostMessage(HWND_BROADCAST, WM_SYSCOMMAND, SC_MONITORPOWER, -1)
			PostMessage(new IntPtr(0xffff), 0x112, new IntPtr(0xF170), new IntPtr(-1));
		}
	}
}
