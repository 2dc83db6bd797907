using System.ComponentModel;
using DataStructure;

namespace UiSupporting.DataGrid
{
	/// <summary>
	/// A child record as a grid row. Writes go to the record of the root's editing copy and need the
	/// root record to be writable.
	/// </summary>
	public class ViewChildRecord : IViewRecord, INotifyPropertyChanged
	{
		/// <summary>
		/// This is replaced by UpdateEditingTarget when the root switches between its fixed record
		/// and its editing copy, so writes land in the copy.
		/// </summary>
		private IRecord _record;
		private ViewBand _viewBand;
		private ViewRootRecord _viewRootRecord;
		private ViewChildTable[] _childTables;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>For rows the grid adds; ViewChildTable.Add gives it its record.</summary>
		public ViewChildRecord()
		{
		}

		public ViewChildRecord(IRecord record, ViewBand viewBand, ViewRootRecord viewRootRecord)
		{
			Initialize(record, viewBand, viewRootRecord);
		}

		internal void Initialize(IRecord record, ViewBand viewBand, ViewRootRecord viewRootRecord)
		{
			_record = record;
			_viewBand = viewBand;
			_viewRootRecord = viewRootRecord;
		}

		public UiGlobal UiGlobal => _viewBand.UiGlobal;

		public IDatabase Db => Table.Db;

		public ITable Table => _viewBand.Table;

		public IRecord Record => _record;

		public ViewTable ViewTable => _viewBand.ViewTable;

		public ViewBand ViewBand => _viewBand;

		public ViewRootRecord ViewRoot => _viewRootRecord;

		/// <summary>
		/// A child has no status of its own; it reports its root's status.
		/// </summary>
		public EditStatus EditStatus => _viewRootRecord.EditStatus;

		public IViewRecord Appearance => this;

		public object this[int index]
		{
			get
			{
				using (Db.BeginAccessLock())
				{
					return ViewRootRecord.GetValue(_record, _viewBand, index);
				}
			}
			set
			{
				using (Db.BeginAccessLock())
				{
					// As in the root indexer, a value that normalizes to the stored one writes
					// nothing and skips CheckWrite.
					var normalizedValue = ViewRootRecord.NormalizeValue(value, _viewBand, index);
					if (ViewRootRecord.ValueEquals(_record, _viewBand, index, normalizedValue))
						return;

					var field = _viewBand.GetField(index);
					// Permission is checked on the root, whose status governs all its children.
					if (!_viewRootRecord.CheckWrite(field))
						return;

					var referencedFieldIds = ViewRootRecord.SetValue(_record, _viewBand, index, normalizedValue);
					ViewRootRecord.ProcessAfterSetValue(this, referencedFieldIds, _record, field);
				}
			}
		}

		public ViewChildTable[] ChildTables
		{
			get
			{
				// Built on first read and kept. UpdateEditingTarget retargets them in place rather
				// than rebuilding them.
				if (_childTables == null)
				{
					using (Db.BeginAccessLock())
					{
						_childTables = ViewRootRecord.CreateChildTables(_record, _viewBand, _viewRootRecord);
					}
				}
				return _childTables;
			}
		}

		public void NotifyAppearanceProperty()
		{
			NotifyPropertyChanged(nameof(Appearance));
		}

		public bool SetValueAuto(int index, object value)
		{
			return ViewRootRecord.SetValueAutoInternal(this, index, value, Db);
		}

		internal void NotifyPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			var childTables = _childTables;
			if (childTables == null)
				return;
			// Root EditStatus changes reach every nested row through this cascade. Child tables
			// that were never built are skipped; they read the current state when created.
			foreach (var childTable in childTables)
				childTable.NotifyPropertyChanged(propertyName);
		}

		internal void NotifyChildTablesCollectionChanged(BandId? bandId)
		{
			var childTables = _childTables;
			if (childTables == null)
				return;
			foreach (var childTable in childTables)
				childTable.NotifyCollectionChanged(bandId);
		}

		public IViewRecord FindViewRecord(IRecord record)
		{
			if (record == null)
				return null;
			if (record == _record)
				return this;
			// Child tables that were never built hold no view records, so the search ends here.
			if (_childTables == null)
				return null;
			foreach (var childTable in _childTables)
			{
				var found = childTable.FindViewRecord(record);
				if (found != null)
					return found;
			}
			return null;
		}

		internal void UpdateEditingTarget(IRecord record, EditingRecordCellState state)
		{
			_record = record;
			// The children are pointed at the child tables of the new record, so the whole tree
			// writes into the same copy as the root.
			ViewRootRecord.UpdateEditingTargets(record, _viewBand, _childTables, state);
		}

		public override string ToString()
		{
			return new { Band = _viewBand?.Band.Name, Root = _viewRootRecord?.RecordId }.ToString();
		}
	}
}
