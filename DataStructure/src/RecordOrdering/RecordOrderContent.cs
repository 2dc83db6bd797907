/*
 * Plain int form of RecordOrderInfo for serialization. GetInfo resolves Table against the database
 * and builds each record id from Table and one value of Records.
 */
using CommonData;
using DataStructure.Util;
using System.Linq;

namespace DataStructure.RecordOrdering
{
	/// <summary>
	/// ネットワークと変換するようのクラス
	/// </summary>
	public class RecordOrderContent
	{
		public int Table { get; set; }
		public int[] Records { get; set; }

		public RecordOrderContent() { }

		public RecordOrderContent(RecordOrderInfo info)
		{
			Table = info.TableId.Value;
			Records = info.Ids.Select(id => id.Value).ToArray();
		}

		public RecordOrderInfo GetInfo(IDatabase db)
		{
			return new RecordOrderInfo
			{
				TableId = TableId.Get(db, Table),
				Ids = Records.Select(r => RecordId.Get(Table, r)).ToArray(),
			};
		}

		/// <summary>表示用：現在の順序設定（登録順またはユーザー指定順で）</summary>
		public string GetOrderTypeName()
		{
			// A null or empty Records reports registration order, which matches a RecordOrder
			// built from no ids.
			return (Records?.Length ?? 0) == 0 ? "登録順" : "ユーザー指定順";
		}

		public void GetFunctionVersion(VersionContext context)
		{
			context.Update(VersionInfo.Ver6_2_0);
		}
	}
}
