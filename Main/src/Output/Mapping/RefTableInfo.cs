/*
 * Pairs a referenced table with the field that links to it, plus a display name. The name is
 * computed once, in the constructor, from the table that holds the link. GetContent keeps only the
 * two id values.
 */
using DataStructure;

namespace Main.Output.Mapping
{
    /// <summary>
    /// 参照テーブルの情報
    /// </summary>
    public class RefTableInfo
    {
        /// <summary>参照先テーブル</summary>
        public ITable RefTable { get; }

        /// <summary>参照先フィールド</summary>
        public IField RefField { get; }

        /// <summary>
        /// 参照テーブルの名前 (e.g. "検査員の姓")
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// RefTableInfo
        /// </summary>
        public RefTableInfo(ITable refTable, IField refField, ITable linkedTable)
        {
            this.RefTable = refTable;
            this.RefField = refField;

            // Name is fixed here, so later changes to the linking table do not show in it.
            this.Name = linkedTable.GetLinkRefName(refTable, refField);
        }

        /// <summary>
        /// Serializable な content を作る
        /// </summary>
        public RefTableInfoContent GetContent()
        {
            var content = new RefTableInfoContent
            {
                RefTable = RefTable.Id.Value,
                RefField = RefField.Id.Value,
            };
            return content;
        }
    }
}
