namespace DataStructure.Impl.Dummy
{
    /// <summary>
    /// データベースを作成するファクトリ
    /// </summary>
    internal class DummyFactory : IDbFactory
   {
      /// <summary>
      /// データベースを作成する
      /// </summary>
      /// <param name="param">データベース作成用引数</param>
      /// <returns>生成したデータベース</returns>
      public IDatabase CreateDatabase(DbCreationParam param)
      {
         // The creation parameters are ignored, and every call gives a fresh, unconnected database
         // with its own table map.
         return new DummyDatabase();
      }
   }
}
