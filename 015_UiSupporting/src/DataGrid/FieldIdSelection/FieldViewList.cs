using System.Linq;
using DataStructure;
using Infragistics.Collections;

namespace UiSupporting.DataGrid.FieldIdSelection
{
	/// <summary>
	/// List of fields with check states; each item refers back to this list.
	/// </summary>
	internal class FieldViewList : ObservableCollectionExtended<FieldViewItem>
	{
		//
		// パブリック関数群
		//
		public void NotifyDataChanged()
		{
			DataChanged?.Invoke(this, System.EventArgs.Empty);
		}

		public FieldId[] GetSelectedFieldIds()
		{
			// Result order follows the list order, not the click order, and is empty when nothing
			// is checked.
			return this.Where(item => item.IsChecked).Select(item => item.FieldId).ToArray();
		}

		//
		// プライベート関数群
		//
		private FieldViewItem CreateSelectedItem(IField field)
		{
			return new FieldViewItem(this, true, field.Name, field.Id);
		}

		private FieldViewItem CreateUnSelectedItem(IField field)
		{
			return new FieldViewItem(this, false, field.Name, field.Id);
		}

		//
		// イベント群
		//
		public event System.EventHandler DataChanged = delegate { };
	}
}
