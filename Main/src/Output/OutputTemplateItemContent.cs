namespace Main.Output {
    /// <summary>
    /// 出力テンプレートコンテンツの項目コンテンツ。
    /// </summary>
    public class OutputTemplateItemContent {
        /// <summary>
        /// ID。
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 名前。
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// テーブルのID。
        /// </summary>
        public int Table { get; set; }

        /// <summary>
        /// マッピングタイプ。
        /// </summary>
        public MappingType MappingType { get; set; }

        /// <summary>
        /// テンプレートデータのID。
        /// </summary>
        public long TemplateId { get; set; }

        /// <summary>
        /// 出力ファイル名。
        /// </summary>
        public string CustomFileNameFormula { get; set; }

        /// <summary>
        /// テンプレートデータIDを取得する。
        /// </summary>
        /// <returns>テンプレートデータID。</returns>
        public TemplateDataId GetTemplateDataId() {
            return new TemplateDataId(Id);
        }
    }
}
