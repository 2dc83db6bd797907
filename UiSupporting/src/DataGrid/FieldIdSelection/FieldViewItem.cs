using System.ComponentModel;
using System.Runtime.CompilerServices;
using DataStructure;

namespace UiSupporting.DataGrid.FieldIdSelection
{
	/// <summary>
	/// A field in the field selection list: its name and whether it is checked. A change of the
	/// check tells the owning list.
	/// </summary>
	internal class FieldViewItem : INotifyPropertyChanged
	{
		private readonly FieldViewList _owner;
		private bool _isChecked;

		public event PropertyChangedEventHandler PropertyChanged;

		public FieldViewItem(FieldViewList owner, bool isChecked, string name, FieldId fieldId)
		{
			_owner = owner;
			_isChecked = isChecked;
			Name = name;
			FieldId = fieldId;
		}

		public string Name { get; }

		public FieldId FieldId { get; }

		public bool IsChecked
		{
			get => _isChecked;
			set
			{
				if (_isChecked == value)
					return;
				_isChecked = value;
				OnPropertyChanged();
				_owner.NotifyDataChanged();
			}
		}

		private void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
