/*
 * Event data for a committed value list: its ValueListId, ValueListData and NewAge, all set only
 * by the constructor.
 */
using System;

using DataStructure;

namespace Main.ValueList {
	public class ValueListCommitedEventArgs:EventArgs {
		public long NewAge {get;private set;}
		public ValueListId ValueListId {get;private set;}
		public ValueListData Data {get;private set;}

		public ValueListCommitedEventArgs(long newAge, ValueListId valueListId, ValueListData data) {
			this.NewAge = newAge;
			this.ValueListId = valueListId;
			this.Data = data;
		}
	}
}
