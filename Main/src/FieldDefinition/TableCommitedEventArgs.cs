/*
 * Event data carrying a committed ITable and its NewAge, both set only by the constructor.
 */
using System;
using DataStructure;

namespace Main.FieldDefinition {
	public class TableCommitedEventArgs:EventArgs {
		public long NewAge {get;private set;}
		public ITable Table {get;private set;}

		public TableCommitedEventArgs(long newAge, ITable table) {
			NewAge = newAge;
			Table = table;
		}
	}
}
