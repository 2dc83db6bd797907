/*
 * Abstract base for this library's exceptions; each subclass reports its category through
 * ExceptionKind, so a handler can switch on Kind instead of testing types.
 */
namespace DataStructure
{
	public abstract class DataStructureException : System.Exception
	{
		#region 型

		public enum Kind
		{
			Table,
			Record,
			Restriction,
			SchemaError,		// スキーマエラー
			UniqError,
			ValueList,
			Calculation,
			Network,
		}

		#endregion

		#region アクセサ

		public abstract Kind ExceptionKind { get; }

		#endregion

		protected DataStructureException()
		{
		}

		protected DataStructureException( string msg ) : base( msg )
		{
		}
	}
}
