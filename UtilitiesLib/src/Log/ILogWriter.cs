namespace UtilitiesLib.Log
{
    /// <summary>
    /// ログを書き出す機能を提供します。
    /// </summary>
    public interface ILogWriter
    {
        /// <summary>
        /// ログファイルの名前を指定します。 ログが書き込まれているファイルは自動的に閉じられます。
        /// </summary>
        void SetPath(string path);

        /// <summary>
        /// ログを追記モードで開かれたフィールドに書き込みます。 ログファイルが閉じている場合は書き込まれません。
        /// </summary>
        void Write(string msg);
    }
}
