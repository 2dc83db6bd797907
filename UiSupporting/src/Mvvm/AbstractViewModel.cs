using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace UiSupporting.Mvvm {
	/// <summary>
	/// Base of the view models: raises PropertyChanged for its properties.
	/// </summary>
	public abstract class AbstractViewModel : INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Stores the value and raises PropertyChanged only when it differs; returns whether it changed.
		/// </summary>
		protected bool SetValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null) {
			if (EqualityComparer<T>.Default.Equals(field, value)) {
				return false;
			}
			field = value;
			OnPropertyChanged(propertyName);
			return true;
		}
	}
}
