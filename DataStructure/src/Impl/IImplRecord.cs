namespace DataStructure.Impl
{
    /// <summary>
    /// Record access for internal callers that should get an error value instead of an exception.
    /// </summary>
    internal interface IImplRecord : IRecord
    {
        /// <summary>
        /// フィールドに設定されているセル値を取得する。
        /// ただし指定が不正であった場合はCellErrorを返す。
        /// </summary>
        /// <param name="fieldId"></param>
        /// <returns></returns>
        object GetCellOrError(FieldId fieldId);
    }
}
