/*
 * Carries one requested change of an auto-number counter: the value expected now and the value to
 * set.
 */
using System;

namespace DataStructure.AutoNumber
{
	public class AutoNumberNextValueInfo
	{
		public ITable Table{get;}
		public FieldId FieldId{get;}
		public double OldValue{get;}
		public double NewValue{get;}
		/// <summary>
		/// Read from the table on each access, so it becomes false once the table gets an id.
		/// </summary>
		public bool IsNewTable => Table.Id.IsEmpty;

		public AutoNumberNextValueInfo(ITable table, FieldId fieldId, double oldValue, double newValue)
		{
			if(table == null)
				throw new ArgumentException(nameof(table));
			if(fieldId.IsEmpty)
				throw new ArgumentException(nameof(fieldId));
			Table = table;
			FieldId = fieldId;
			OldValue = oldValue;
			NewValue = newValue;
		}
	}
}
