using System;
using System.Windows;
using System.Windows.Input;

namespace UiSupporting.Commands {
	/// <summary>
	/// A command that closes its window (for Cancel/Close buttons).
	/// </summary>
	public class WindowCloseCommand : ICommand {
		private readonly Window _window;

		public WindowCloseCommand(Window window) {
			_window = window;
		}

		/// <summary>
		/// Forwards to CommandManager.RequerySuggested, so WPF re-queries CanExecute without the
		/// command keeping a subscriber list.
		/// </summary>
		public event EventHandler CanExecuteChanged {
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}

		/// <summary>
		/// With no window the command is disabled, and Execute does nothing.
		/// </summary>
		public bool CanExecute(object parameter) => _window != null;

		public void Execute(object parameter) {
			_window?.Close();
		}
	}
}
