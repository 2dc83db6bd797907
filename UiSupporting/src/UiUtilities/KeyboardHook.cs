using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace UiSupporting.UiUtilities {
	/// <summary>
	/// A key of the keyboard hook (virtual-key code).
	/// </summary>
	public class KeyEventArg : EventArgs {
		public int KeyCode { get; }

		public KeyEventArg(int keyCode) {
			KeyCode = keyCode;
		}
	}

	/// <summary>
	/// A low-level keyboard hook of this process's desktop: reports every key down and up, also
	/// while another window has the focus. Hook() installs it, UnHook() removes it.
	/// </summary>
	public class KeyboardHook {
		private const int WH_KEYBOARD_LL = 13;
		private const int WM_KEYDOWN = 0x0100;
		private const int WM_KEYUP = 0x0101;
		private const int WM_SYSKEYDOWN = 0x0104;
		private const int WM_SYSKEYUP = 0x0105;

		private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool UnhookWindowsHookEx(IntPtr hhk);

		[DllImport("user32.dll")]
		private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

		[DllImport("kernel32.dll")]
		private static extern IntPtr GetModuleHandle(string lpModuleName);

		// Kept in a field so the delegate is not collected while the hook is installed.
		private readonly LowLevelKeyboardProc _proc;
		private IntPtr _hookId = IntPtr.Zero;

		public event EventHandler<KeyEventArg> KeyDown;
		public event EventHandler<KeyEventArg> KeyUp;

		public KeyboardHook() {
			_proc = HookCallback;
		}

		public bool IsHooked => _hookId != IntPtr.Zero;

		public void Hook() {
			if (IsHooked) return;
			try {
				using (var module = Process.GetCurrentProcess().MainModule) {
					_hookId = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(module?.ModuleName), 0);
				}
			}
			catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is Win32Exception) {
				// no Windows keyboard hook on this system: keys are not reported
				_hookId = IntPtr.Zero;
			}
		}

		public void UnHook() {
			if (!IsHooked) return;
			UnhookWindowsHookEx(_hookId);
			_hookId = IntPtr.Zero;
		}

		private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam) {
			if (nCode >= 0) {
				int message = wParam.ToInt32();
				int keyCode = Marshal.ReadInt32(lParam);
				if (message == WM_KEYDOWN || message == WM_SYSKEYDOWN) {
					KeyDown?.Invoke(this, new KeyEventArg(keyCode));
				} else if (message == WM_KEYUP || message == WM_SYSKEYUP) {
					KeyUp?.Invoke(this, new KeyEventArg(keyCode));
				}
			}
			return CallNextHookEx(_hookId, nCode, wParam, lParam);
		}
	}
}
