/*
 * Settable event data with no logic of its own.
 */
namespace DataStructure
{
	public class DbInfoEventArg
	{
		public DbInfoStatusActionType	ActionType	{ get; set; }		// DB 情報の更新時に呼ばれる際の、ステータスの更新アクション種別
		public string					Status		{ get; set; }		// DB ステータス技術情報(DbInfoKind)
	}
}
