using System;
using System.Linq;
using DataStructure;
using DataStructure.Permissions;
using DataStructure.Settings;
using DataStructure.Sorting;

namespace UiSupporting.DataGrid
{
	/// <summary>
	/// A band of a ViewTable as the grid shows it: the fields and child bands that the settings
	/// list and the user may see, in display order, and the band's sort order.
	/// </summary>
	public class ViewBand
	{
		private FieldId[] _permittedFieldIds = FieldId.EmptyArray;
		private BandId[] _permittedChildBandIds = BandId.EmptyArray;

		public IBand Band { get; }

		public ViewTable ViewTable { get; }

		public ITable Table => ViewTable.Table;

		public UiGlobal UiGlobal => ViewTable.UiGlobal;

		/// <summary>The grid's name of this band (layout key and child column name).</summary>
		public string BandName => GetBandName(Band.Id);

		/// <summary>The grid's name of the parent band, or null for the root band.</summary>
		public string ParentBandName => Band.ParentId.IsEmpty ? null : GetBandName(Band.ParentId);

		/// <summary>The shown fields; cell index i of a view record is field i of this list.</summary>
		public FieldId[] PermittedFieldIds => _permittedFieldIds;

		/// <summary>The shown child bands; child table i of a view record is band i of this list.</summary>
		public BandId[] PermittedChildBandIds => _permittedChildBandIds;

		/// <summary>Sort order of the band's records, or null for the stored order.</summary>
		public SortingField[] SortingFields { get; private set; }

		public bool IsSorted => SortingFields != null && SortingFields.Length > 0;

		public ViewBand(IBand band, ViewTable viewTable)
		{
			Band = band;
			ViewTable = viewTable;
		}

		/// <summary>
		/// Takes the fields and child bands of the setting (all of the band's without one), keeping
		/// those that exist and that the user may see.
		/// </summary>
		public void SetFieldIdList(BandSetting bandSetting)
		{
			var tableId = Table.Id;
			var permissions = UiGlobal != null && UiGlobal.HasContainer ? UiGlobal.DbPermissions : null;

			var fieldIds = bandSetting?.FieldIdList ?? Band.FieldIds.ToList();
			_permittedFieldIds = fieldIds
				.Where(fieldId => Band.GetField(fieldId) != null)
				.Where(fieldId => permissions == null || permissions.IsFieldVisible(tableId, fieldId))
				.ToArray();

			var childIds = bandSetting?.ChildBandIdList ?? Band.ChildIds.ToList();
			_permittedChildBandIds = childIds
				.Where(bandId => Band.ChildIds.Contains(bandId))
				.Where(bandId => permissions == null || permissions.IsBandVisible(tableId, bandId))
				.ToArray();
		}

		public void SetSortingFields(SortingField[] sortingFields)
		{
			SortingFields = sortingFields;
		}

		/// <summary>The cell index of the field, or -1 when it is not shown.</summary>
		public int FindUiFieldIndex(FieldId fieldId)
		{
			return Array.IndexOf(_permittedFieldIds, fieldId);
		}

		/// <summary>The field of the cell index, or null when out of range.</summary>
		public IField GetField(int index)
		{
			if (index < 0 || index >= _permittedFieldIds.Length)
				return null;
			return Band.GetField(_permittedFieldIds[index]);
		}

		public object GetValue(IRecord record, int index)
		{
			var field = GetField(index);
			return field == null ? null : record.GetCell(field.Id);
		}

		/// <summary>
		/// Writes the cell; returns the fields that take their value from this one (auto-input
		/// links), which the caller then updates.
		/// </summary>
		public FieldId[] SetValue(IRecord record, int index, object value)
		{
			var field = GetField(index);
			if (field == null)
				return null;
			record.SetCell(field.Id, value);
			return field.ReferencedFieldIds;
		}

		public static string GetBandName(BandId bandId)
		{
			return "B" + bandId.Value;
		}

		public static string GetBandName(IBand band)
		{
			return GetBandName(band.Id);
		}

		public static string GetFieldName(FieldId fieldId)
		{
			return "F" + fieldId.Value;
		}

		public override string ToString()
		{
			return new { Band.Name, Band.Id }.ToString();
		}
	}
}
