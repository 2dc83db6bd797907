namespace DataStructure
{
    /// <summary>
    /// DB生成ファクトリーインターフェース
    /// </summary>
    public interface IDbFactory
    {
        /// <summary>
        /// DB生成
        /// </summary>
        /// <param name="param">生成パラメーター</param>
        IDatabase CreateDatabase(DbCreationParam param);
    }
}
