using System.ComponentModel;

namespace Main.Output.Management
{
    /// <summary>
    /// One row of the output template list: shows an OutputTemplateData.
    /// </summary>
    internal class OutputTemplateViewRecord : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public OutputTemplateViewRecord(OutputTemplateData templateData)
        {
            TemplateData = templateData;
        }

        /// <summary>表示するテンプレート (Update で差し替わる)</summary>
        public OutputTemplateData TemplateData { get; set; }

        public TemplateDataId Id => TemplateData.Id;

        /// <summary>テンプレート名</summary>
        public string Name => TemplateData.DisplayName;

        /// <summary>対象のテーブル名</summary>
        public string TableName => TemplateData.TargetTable?.Name;

        /// <summary>マッピング種別名</summary>
        public string MappingTypeName => TemplateData.MappingTypeName;

        /// <summary>
        /// Tells the view that every shown value may have changed (TemplateData was replaced).
        /// </summary>
        public void Reset()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }
}
