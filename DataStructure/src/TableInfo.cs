namespace DataStructure {

    /// <summary>
    /// Table ID と名称を含んだ情報。
    /// </summary>
    public class TableInfo {

        /// <summary>
        /// Table ID を返します。
        /// </summary>
        public TableId TableId { get; }

        /// <summary>
        /// テーブル名称。
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Copies the ID and name at construction; later renames of the table are not reflected.
        /// </summary>
        internal TableInfo(ITable table) {
            this.TableId = table.Id;
            this.Name = table.Name;
        }

        /// <summary>
        /// Only the name is written back; the ID is read-only.
        /// </summary>
        internal void Apply(ITable table) {
            table.Name = this.Name;
        }
    }
}
