/*
 * Serializable list of value list ids. A null source leaves Ids null, which GetValueListIds turns
 * into an empty array, so such a block deletes nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace DataStructure.Serialization
{
	/// <summary>リスト値リスト削除バイナリ表現</summary>
	public class ValueListIdsContent
	{
		public int[] Ids { get; set; }

		public ValueListIdsContent() { }
		public ValueListIdsContent(IEnumerable<ValueListId> valueListIds)
		{
			if (valueListIds == null) return;
			Ids = valueListIds.Select(id => id.Value).ToArray();
		}

		public ValueListId[] GetValueListIds(IDatabase db)
		{
			if (Ids == null) return new ValueListId[0];
			return Ids.Select(i => ValueListId.Get(db, i)).ToArray();
		}
	}
}
