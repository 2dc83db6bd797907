namespace DataStructure.Permissions
{
    /// <summary>
    /// 帳票出力の機能タイプを表します。
    /// </summary>
    public enum OutputFunctionType
    {
        /// <summary>
        /// Values follow declaration order from 0.
        /// </summary>
        OutputTemplateUpdate = 0, // テンプレートの更新
        OutputRun, // レコードリストからの出力の実施
    }
}
