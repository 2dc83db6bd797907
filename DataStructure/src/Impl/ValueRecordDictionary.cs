/*
 * Maps each value to the set of record ids holding it.
 */
using System.Collections.Generic;

namespace DataStructure.Impl
{
	internal class ValueRecordDictionary : Dictionary<object, HashSet<RecordId>>
	{
	}
}
