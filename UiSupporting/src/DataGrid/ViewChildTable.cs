using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using DataStructure;
using DataStructure.Sorting;
using UtilitiesLib.Collections;

namespace UiSupporting.DataGrid
{
	/// <summary>
	/// The records of one child table of a view record, as the grid's child band shows them (in
	/// the band's sort order when one is set).
	/// </summary>
	public class ViewChildTable : AbstractList<ViewChildRecord>, INotifyCollectionChanged, INotifyPropertyChanged
	{
		private IChildTable _childTable;
		private readonly ViewBand _viewBand;
		private readonly ViewRootRecord _viewRootRecord;

		/// <summary>View records in the child table's order; null until first read.</summary>
		private List<ViewChildRecord> _records;
		/// <summary>The same records in display order.</summary>
		private List<ViewChildRecord> _viewOrderedRecords;

		public event NotifyCollectionChangedEventHandler CollectionChanged;
		public event PropertyChangedEventHandler PropertyChanged;

		public ViewBand ViewBand => _viewBand;

		public IChildTable ChildTable => _childTable;

		public ViewChildTable(IChildTable childTable, ViewBand viewBand, ViewRootRecord viewRootRecord)
		{
			_childTable = childTable;
			_viewBand = viewBand;
			_viewRootRecord = viewRootRecord;
		}

		private IDatabase Db => _viewRootRecord.Db;

		private List<ViewChildRecord> GetViewOrderedRecords()
		{
			if (_viewOrderedRecords == null)
			{
				using (Db.BeginAccessLock())
				{
					if (_records == null)
					{
						_records = new List<ViewChildRecord>();
						var count = _childTable.GetRecordCount();
						for (var i = 0; i < count; i++)
							_records.Add(new ViewChildRecord(_childTable.GetRecord(i), _viewBand, _viewRootRecord));
					}
					_viewOrderedRecords = Sort(_records);
				}
			}
			return _viewOrderedRecords;
		}

		private List<ViewChildRecord> Sort(List<ViewChildRecord> records)
		{
			SortingField[] sortingFields = _viewBand.SortingFields;
			if (sortingFields == null || sortingFields.Length == 0 || records.Count < 2)
				return records.ToList();

			var sorter = new FieldSorter<ViewChildRecord>(_viewRootRecord.Table, sortingFields, records.Count, true);
			for (var i = 0; i < records.Count; i++)
				sorter.SetRecord(i, records[i].Record, records[i], i);
			return sorter.Sort().ToList();
		}

		protected override int ListGetCount() => GetViewOrderedRecords().Count;

		protected override ViewChildRecord ListGetItem(int index) => GetViewOrderedRecords()[index];

		protected override IEnumerator<ViewChildRecord> ListGetEnumerator() => GetViewOrderedRecords().GetEnumerator();

		protected override int ListIndexOf(ViewChildRecord item) => GetViewOrderedRecords().IndexOf(item);

		/// <summary>
		/// A row added in the grid becomes a new record at the end of the child table; the row
		/// must be writable (its root record being edited).
		/// </summary>
		protected override int ListAdd(ViewChildRecord item)
		{
			if (!_viewRootRecord.CanWrite)
				throw new InvalidOperationException("ViewChildTable.Add: the record is not being edited.");

			var records = GetViewOrderedRecords();
			using (Db.BeginAccessLock())
			{
				var record = _viewBand.Band.CreateRecord();
				_childTable.AddRecord(record);
				item.Initialize(_childTable.GetRecord(_childTable.GetRecordCount() - 1), _viewBand, _viewRootRecord);
			}
			_records.Add(item);
			records.Add(item);
			return records.Count - 1;
		}

		protected override bool ListRemove(ViewChildRecord item)
		{
			var index = _records?.IndexOf(item) ?? -1;
			if (index < 0 || !_viewRootRecord.CanWrite)
				return false;
			using (Db.BeginAccessLock())
			{
				_childTable.RemoveRecord(index);
			}
			_records.RemoveAt(index);
			_viewOrderedRecords.Remove(item);
			return true;
		}

		protected override void ListRemoveAt(int index)
		{
			ListRemove(ListGetItem(index));
		}

		public IViewRecord FindViewRecord(IRecord record)
		{
			if (_records == null)
				return null;
			foreach (var viewRecord in _records)
			{
				var found = viewRecord.FindViewRecord(record);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// Rebuilds the list when the change is for this band (or for all bands), and passes it on
		/// to the nested child tables.
		/// </summary>
		public void NotifyCollectionChanged(BandId? bandId)
		{
			if (bandId == null || bandId == _viewBand.Band.Id)
			{
				_viewOrderedRecords = null;
				CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
			}
			if (bandId == _viewBand.Band.Id || _records == null)
				return;
			foreach (var record in _records.ToArray())
				record.NotifyChildTablesCollectionChanged(bandId);
		}

		public void NotifyPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			if (_records == null)
				return;
			foreach (var record in _records)
				record.NotifyPropertyChanged(propertyName);
		}

		/// <summary>
		/// Points the view records at the records of srcChildTable (e.g. the editing copy), record
		/// by record in table order; a different record count rebuilds the list.
		/// </summary>
		internal void UpdateEditingTargets(IChildTable srcChildTable, EditingRecordCellState state)
		{
			_childTable = srcChildTable;
			if (_records == null)
				return;
			if (_records.Count != srcChildTable.GetRecordCount())
			{
				_records = null;
				_viewOrderedRecords = null;
				CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
				return;
			}
			for (var i = 0; i < _records.Count; i++)
			{
				var viewRecord = _records[i];
				var destRecord = srcChildTable.GetRecord(i);
				state?.ChangeKeyRecord(viewRecord.Record, destRecord);
				viewRecord.UpdateEditingTarget(destRecord, state);
			}
		}

		public override string ToString()
		{
			return new { _viewBand.Band.Name, Count = _records?.Count }.ToString();
		}
	}
}
