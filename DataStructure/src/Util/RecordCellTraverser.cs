/*
 * Visits every cell of one field across all records under a root record, walking the chain of
 * child tables from the root band down to the field's band.
 */
using CommonData;
using System;
using System.Collections.Generic;

namespace DataStructure.Util
{
	public class RecordCellTraverser
	{
		private readonly BandId[] _bandIds;
		private readonly IField _field;

		/// <summary>
		/// Walks parent links from the field's band up to the root, stopping early on a null band.
		/// The stack reverses the chain: for root R &gt; A &gt; B with the field in B, _bandIds is
		/// [A, B].
		/// </summary>
		public RecordCellTraverser(IField field)
		{
			var band = field.Band;
			var schema = band.Schema;
			IBand rootBand = schema.RootBand;

			var bandIdStack = new Stack<BandId>();
			var b = band;
			while (b != rootBand)
			{
				if (b == null) break;
				bandIdStack.Push(b.Id);
				b = schema.GetBand(b.ParentId);
			}

			_bandIds = bandIdStack.ToArray();
			_field = field;
		}

		public void TraverseData(IRootRecord rootRecord, Action<IRecord, IField, object> callback)
		{
			TraverseInternal(rootRecord, 0, callback);
		}

		public void TraverseCell(IRootRecord rootRecord, Action<object> callback)
		{
			Action<IRecord, IField, object> cellCallback = (record, field, cell) => callback(cell);
			TraverseInternal(rootRecord, 0, cellCallback);
		}

		private void TraverseInternal(IRecord record, int index, Action<IRecord, IField, object> callback)
		{
			if (index < _bandIds.Length)
			{
				var bandId = _bandIds[index++];
				var childTable = record.GetChildTable(bandId);
				foreach (var childRecord in childTable.GetRecords())
					TraverseInternal(childRecord, index, callback);
				return;
			}

			//最下層バンドまでたどり着いた
			var cell = record.GetCell(_field.Id);
			callback(record, _field, cell);
		}
	}
}
