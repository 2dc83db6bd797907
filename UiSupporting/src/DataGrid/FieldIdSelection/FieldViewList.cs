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

		/// <summary>
		/// Lists the root fields of the table: the selected ones first, in the given order, then
		/// the others in table order. Ids that are no root field of the table are skipped.
		/// </summary>
		public void ResetItems(ITable table, FieldId[] selectedFieldIds)
		{
			Clear();
			var fields = table.GetRootFields();
			var selected = selectedFieldIds ?? FieldId.EmptyArray;
			foreach (var fieldId in selected)
			{
				var field = fields.FirstOrDefault(f => f.Id == fieldId);
				if (field != null)
					Add(CreateSelectedItem(field));
			}
			foreach (var field in fields.Where(f => !selected.Contains(f.Id)))
				Add(CreateUnSelectedItem(field));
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
