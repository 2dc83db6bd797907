/*
 * Event data that carries a table together with the new age value given when it was committed.
 */
using System;
using DataStructure;

namespace Main.FieldDefinition
{
	public class TableCommittedEventArgs : EventArgs
	{
		public long NewAge { get; private set; }
		public ITable Table { get; private set; }
		public TableCommittedEventArgs(long newAge, ITable table)
		{
			NewAge = newAge;
			Table = table;
		}
	}

}
