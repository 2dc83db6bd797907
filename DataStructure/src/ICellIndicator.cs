namespace DataStructure
{
    /// <summary>
    /// セル位置を示す情報を持つ
    /// </summary>
    public interface ICellIndicator
    {
        /// <summary>
        /// セルが属するレコード
        /// </summary>
        IRecord Record { get; }

        /// <summary>
        /// セルが属するフィールドのID
        /// </summary>
        FieldId FieldId { get; }
    }
}
