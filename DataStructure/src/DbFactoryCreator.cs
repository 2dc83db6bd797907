/*
 * Picks a database factory implementation by name and offers shortcuts for a dummy database and an
 * id creator built on it.
 */
using System;

using DataStructure.Impl.Dummy;
using DataStructure.Impl.Normal;
using DataStructure.Impl.Simple;
using DataStructure.Util;

namespace DataStructure
{
	public static class DbFactoryCreator
	{
		public enum Algorism
		{
			Simple,
			Normal,
			Dummy,
		}

		/// <summary>Database 作成用のロジックを持つ Factory を取得する静的メソッド</summary>
		public static IDbFactory GetDbFactory( Algorism algorism = Algorism.Simple )
		{
			// Builds the type name from the enum, e.g. Simple gives
			// DataStructure.Impl.Simple.SimpleFactory; Type.GetType returns null for a name it
			// cannot resolve, and CreateInstance then throws.
			return Activator.CreateInstance( Type.GetType( String.Format( "DataStructure.Impl.{0}.{0}Factory", algorism ) ) ) as IDbFactory;
		}

		public static IDatabase GetDummyDatabase()
		{
			var factory = GetDbFactory( Algorism.Dummy );
			return factory.CreateDummyDatabase();
		}

		public static IdCreator GetDummyIdCreator()
		{
			return new IdCreator( GetDummyDatabase() );
		}
	}
}
