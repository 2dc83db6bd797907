/*
 * Extension helpers for IChildTable that reach the owning table and database through its Band and
 * walk records by index from 0 to GetRecordCount() - 1. The Verify methods carry
 * Conditional("DEBUG"), so calls to them are dropped from builds without that symbol.
 */
using System.Collections.Generic;

namespace DataStructure
{
	public static class ChildTableExtensions
	{
		public static ITable GetTable(this IChildTable table)
		{
			return table.Band.GetTable();
		}

		public static IDatabase GetDatabase(this IChildTable table)
		{
			return table.Band.GetDatabase();
		}
		
		public static IEnumerable<IRecord> GetRecords(this IChildTable table)
		{
			// A null table yields an empty sequence; because this is an iterator, the check runs
			// on first enumeration, not at the call.
			if (table == null)
				yield break;

			var count = table.GetRecordCount();
			for (var i = 0; i < count; i++)
				yield return table.GetRecord(i);
		}
		
		[System.Diagnostics.Conditional("DEBUG")]
		internal static void VerifyAccessLock(this IChildTable table, bool isShared = true)
		{
			var _ = table.GetDatabase();
		} 

		[System.Diagnostics.Conditional("DEBUG")]
		internal static void VerifyRecord(this IChildTable table, IRecord record)
		{
		}

		[System.Diagnostics.Conditional("DEBUG")]
		internal static void VerifyStructure(this IChildTable table, IBand band)
		{
			var count = table.GetRecordCount();
			for (var i = 0; i < count; i++)
				table.GetRecord(i);
		}
	}
}
