/*
 * Dialog that decides whether a zip code field fills in an address field, and exposes the choice
 * as a ZipCodeDetail. The property reads and writes the convert checkbox, the field combo and the
 * KenOmission checkbox directly, and null means conversion is off. The combo lists the other
 * fields of the same band that CanBeAddressTarget accepts. When conversion is on, OK closes with
 * DialogResult true only after a target field is chosen.
 */
using System.Linq;
using DataStructure;
using UiSupporting;
using UiSupporting.ComboEditor;

namespace Main.FieldDefinition
{
	public partial class ZipAddressConvertSettingWindow
	{
		private readonly UiGlobal _uiGlobal;
		public ZipCodeDetail ZipCodeDetail
		{
			get
			{
				// An unchecked or indeterminate box both count as off and yield null.
				if (!(ConvertCheckBox.IsChecked ?? false))
					return null;

				// OK refuses to close while conversion is on and no FieldId is selected, so after
				// a successful OK this cast has a FieldId to work with.
				return new ZipCodeDetail {
					AddressFieldId = (FieldId)FieldComboEditor.SelectedValue,
					IsKenOmission = KenOmissionCheckBox.IsChecked ?? false
				};
			}

			set
			{
				if (value == null)
				{
					// Setting null only unchecks the box; the combo and the KenOmission checkbox
					// keep their values.
					ConvertCheckBox.IsChecked = false;
					return;
				}

				ConvertCheckBox.IsChecked = true;
				FieldComboEditor.SelectedValue = value.AddressFieldId;
				KenOmissionCheckBox.IsChecked = value.IsKenOmission;
			}
		}

		public ZipAddressConvertSettingWindow(UiGlobal uiGlobal, DefViewField viewField)
		{
			InitializeComponent();
			_uiGlobal = uiGlobal;

			// Binding SelectedValue to each item's Value makes it the FieldId itself rather than
			// the item.
			FieldComboEditor.SelectedValuePath = nameof(ComboEditorItem<object>.Value);
			FieldComboEditor.ItemsSource =
				viewField.ViewBand.FieldCollection
				.Where(f => f != viewField && CanBeAddressTarget(f))
				.Select(f => new ComboEditorItem<FieldId>(f.Field.Id, f.Name))
				.ToArray();
			
			OkButton.Click += OkButtonClick;
		}

		private void OkButtonClick(object sender, System.Windows.RoutedEventArgs e)
		{
			if (ConvertCheckBox.IsChecked == true && !(FieldComboEditor.SelectedValue is FieldId))
			{
				_uiGlobal.ShowMessage("入力先の住所フィールドを指定してください。", Title);
				return;
			}

			DialogResult = true;
			Close();
		}

		public static bool CanBeAddressTarget(DefViewField viewField)
		{
			// Accepted targets are single-valued long text fields, or short text fields whose
			// format is None or Zenkaku.
			if (viewField.MultiValue)
				return false;

			switch (viewField.DataType)
			{
				case DataType.ShortText:
					if (viewField.DataFormat == DataFormat.None ||
						viewField.DataFormat == DataFormat.Zenkaku)
						return true;
					break;

				case DataType.LongText:
					return true;
			}
			return false;
		}
	}
}
