using System;
using System.Collections.Generic;
using DataStructure;

namespace UiSupporting.DataGrid
{
	/// <summary>
	/// Paging of a ViewTable. The data of the table is its listed record ids followed by its adding
	/// rows; page p shows data indices p*RecordsInPage .. (p+1)*RecordsInPage-1, followed by the
	/// hidden rows (kept for the grid's filter). With RecordsInPage 0 paging is off and one page
	/// shows all.
	/// </summary>
	public class TablePage
	{
		/// <summary>Where a record stands among the data of the table.</summary>
		public class Position
		{
			/// <summary>Data index of the record, -1 when it is not listed.</summary>
			public int CurrentIndex { get; }
			public int TotalRecords { get; }

			public Position(int currentIndex, int totalRecords)
			{
				CurrentIndex = currentIndex;
				TotalRecords = totalRecords;
			}
		}

		private readonly ITable _table;
		private readonly List<RecordId> _recordIdList;
		private readonly AddingRecordPack _addingRecordPack;
		private readonly List<RecordId> _hiddenRecordIdList;
		private readonly Func<RecordId, ViewRootRecord> _getViewRootRecord;

		public int CurrentPage { get; private set; }

		public int RecordsInPage { get; private set; }

		public bool IsPagingEnabled => RecordsInPage > 0;

		/// <summary>Adding rows are part of the data only while the table is editable.</summary>
		public bool IsEditable { get; set; } = true;

		public bool IsLastPage => CurrentPage >= GetMaxPage();

		internal TablePage(ITable table, List<RecordId> recordIdList, AddingRecordPack addingRecordPack,
			List<RecordId> hiddenRecordIdList, Func<RecordId, ViewRootRecord> getViewRootRecord)
		{
			_table = table;
			_recordIdList = recordIdList;
			_addingRecordPack = addingRecordPack;
			_hiddenRecordIdList = hiddenRecordIdList;
			_getViewRootRecord = getViewRootRecord;
		}

		private int AddingCount => IsEditable ? _addingRecordPack.Count : 0;

		private int DataCount => _recordIdList.Count + AddingCount;

		private int PageStart => IsPagingEnabled ? CurrentPage * RecordsInPage : 0;

		private int DataCountInPage
		{
			get
			{
				var rest = Math.Max(0, DataCount - PageStart);
				return IsPagingEnabled ? Math.Min(RecordsInPage, rest) : rest;
			}
		}

		/// <summary>The last page number (0-based); 0 when paging is off or there is one page.</summary>
		public int GetMaxPage()
		{
			if (!IsPagingEnabled || DataCount == 0)
				return 0;
			return (DataCount - 1) / RecordsInPage;
		}

		public void SetRecordsInPage(int count)
		{
			RecordsInPage = Math.Max(0, count);
			SetCurrentPage(CurrentPage);
		}

		/// <summary>
		/// Moves to the page (kept within the pages that exist); true when the page changed.
		/// </summary>
		public bool SetCurrentPage(int page)
		{
			var newPage = Math.Max(0, Math.Min(page, GetMaxPage()));
			var changed = newPage != CurrentPage;
			CurrentPage = newPage;
			return changed;
		}

		public bool SetCurrentPageFromDataIndex(int dataIndex)
		{
			return SetCurrentPage(IsPagingEnabled ? dataIndex / RecordsInPage : 0);
		}

		/// <summary>The row index of a data index within its page.</summary>
		public int GetPageIndex(int dataIndex)
		{
			return IsPagingEnabled ? dataIndex % RecordsInPage : dataIndex;
		}

		/// <summary>
		/// The data index of the next (or previous) listed record that is not deleted, starting from
		/// currentRecordId; -1 when there is none. From a record that is not listed (a new one),
		/// the previous is the last listed record.
		/// </summary>
		public int GetNextDataIndexOfCommittedRecord(bool toNext, RecordId currentRecordId)
		{
			var index = currentRecordId.IsEmpty ? -1 : _recordIdList.IndexOf(currentRecordId);
			if (index < 0)
			{
				if (toNext)
					return -1;
				index = _recordIdList.Count;
			}
			var step = toNext ? 1 : -1;
			for (var i = index + step; i >= 0 && i < _recordIdList.Count; i += step)
			{
				if (!_table.GetRecord(_recordIdList[i]).IsDeleted)
					return i;
			}
			return -1;
		}

		public Position GetPosition(RecordId recordId)
		{
			var index = recordId.IsEmpty ? -1 : _recordIdList.IndexOf(recordId);
			if (index < 0)
			{
				var addingIndex = _addingRecordPack.IndexOf(recordId);
				if (addingIndex >= 0 && IsEditable)
					index = _recordIdList.Count + addingIndex;
			}
			return new Position(index, DataCount);
		}

		/// <summary>The record id at the data index, or Empty.</summary>
		public RecordId GetVisibleRecordId(int dataIndex)
		{
			if (dataIndex >= 0 && dataIndex < _recordIdList.Count)
				return _recordIdList[dataIndex];
			var record = GetAddingRecord(dataIndex);
			return record?.RecordId ?? RecordId.Empty;
		}

		private ViewRootRecord GetAddingRecord(int dataIndex)
		{
			if (!IsEditable)
				return null;
			return _addingRecordPack.GetRecord(dataIndex - _recordIdList.Count);
		}

		// ----------------------------------------------------------------------
		// the rows of the current page

		public int ListGetCount()
		{
			return DataCountInPage + _hiddenRecordIdList.Count;
		}

		public ViewRootRecord ListGetItem(int index)
		{
			var countInPage = DataCountInPage;
			if (index < 0 || index >= countInPage + _hiddenRecordIdList.Count)
				throw new ArgumentOutOfRangeException(nameof(index));
			if (index >= countInPage)
				return _getViewRootRecord(_hiddenRecordIdList[index - countInPage]);

			var dataIndex = PageStart + index;
			if (dataIndex < _recordIdList.Count)
				return _getViewRootRecord(_recordIdList[dataIndex]);
			return GetAddingRecord(dataIndex);
		}

		public int ListIndexOf(ViewRootRecord record)
		{
			var count = ListGetCount();
			for (var i = 0; i < count; i++)
			{
				if (ListGetItem(i) == record)
					return i;
			}
			return -1;
		}

		public IEnumerator<ViewRootRecord> ListGetEnumerator()
		{
			var count = ListGetCount();
			for (var i = 0; i < count; i++)
				yield return ListGetItem(i);
		}
	}
}
