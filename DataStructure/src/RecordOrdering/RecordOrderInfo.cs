/*
 * Carries a table id and a record order for that table. Apply throws ArgumentException when the
 * table's id differs; otherwise it replaces the table's RecordOrder with one built from Ids.
 */
using DataStructure.Impl;
using System;

namespace DataStructure.RecordOrdering
{
	/// <summary>
	/// レコード入力の順序情報
	/// 新しいレコードは順序情報に含まれません
	/// </summary>
	public class RecordOrderInfo
	{
		public TableId TableId { get; set; }
		public RecordId[] Ids { get; set; }

		/// <summary>
		/// 指定のテーブルに適用する順序情報を指定する
		/// </summary>
		internal void Apply(IImplTable table)
		{
			if (TableId != table.Id) throw new ArgumentException("レード順序を設定するtableが不正");

			// Orderを作成して適用する
			table.RecordOrder = new RecordOrder(Ids);
		}
	}
}
