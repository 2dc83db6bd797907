using System;
using Infragistics.Windows.DataPresenter;

namespace UiSupporting.DataGrid
{
	/// <summary>A grid field (column) that was created or changed.</summary>
	public class UiFieldEventArgs : EventArgs
	{
		public Field UiField { get; }

		public UiFieldEventArgs(Field uiField)
		{
			UiField = uiField;
		}
	}
}
