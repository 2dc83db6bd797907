/*
 * Callbacks that ReadTransaction calls with each built table, schema, record or value list just
 * before applying it. Once an instance is given, each callback reached by its kind is invoked
 * without a null check.
 */
using System;

namespace DataStructure.Serialization
{
	/// <summary>デシリアライズが終わった時のActionの一覧</summary>
	public class TransactionDeserializedActions
	{
		public Action<TransactionSerializer.Kind,ITable> ActionTable { get; set; }
		public Action<TransactionSerializer.Kind,ISchema> ActionSchema { get; set; }
		public Action<TransactionSerializer.Kind,ITable,IRootRecord> ActionRecord { get; set; }
		public Action<TransactionSerializer.Kind,ValueListId,ValueListData> ActionValueList { get; set; }
	}
}
