using System.Windows;
using Infragistics.Windows.Editors;

namespace UiSupporting.DataGrid
{
	/// <summary>
	/// Cell editor of a formatted field that has a value list: the list is offered as choices
	/// (ValueListItemsProvider) while any text may still be typed.
	/// </summary>
	public class ValueListComboEditor : XamComboEditor
	{
		public static readonly DependencyProperty ValueListItemsProviderProperty = DependencyProperty.Register(
			nameof(ValueListItemsProvider), typeof(ComboBoxItemsProvider), typeof(ValueListComboEditor),
			new PropertyMetadata(null, (d, e) => ((ValueListComboEditor)d).ItemsProvider = (ComboBoxItemsProvider)e.NewValue));

		public ComboBoxItemsProvider ValueListItemsProvider
		{
			get => (ComboBoxItemsProvider)GetValue(ValueListItemsProviderProperty);
			set => SetValue(ValueListItemsProviderProperty, value);
		}

		public ValueListComboEditor()
		{
			IsEditable = true;
		}
	}
}
