using System.ComponentModel;
using System.Text;

namespace Main.FileExchange.Export
{
    /// <summary>
    /// エクスポート画面の設定内容です。
    /// </summary>
    public class ExportSettingModel : INotifyPropertyChanged
    {
        private string _path;
        /// <summary>
        /// New settings start as CSV.
        /// </summary>
        private ExportFormat _format = ExportFormat.Csv;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 出力先のパス
        /// </summary>
        public string Path
        {
            get => _path;
            set
            {
                if (_path == value) return;
                _path = value;
                OnPropertyChanged(nameof(Path));
            }
        }

        /// <summary>
        /// 区切りの形式
        /// </summary>
        public ExportFormat Format
        {
            get => _format;
            set
            {
                if (_format == value) return;
                _format = value;
                OnPropertyChanged(nameof(Format));
            }
        }

        /// <summary>
        /// 文字コード
        /// </summary>
        public ExportCharCode CharCode { get; set; } = ExportCharCode.ShiftJis;

        /// <summary>
        /// １行目を項目名にするか
        /// </summary>
        public bool FirstLineIsItemName { get; set; } = true;

        /// <summary>
        /// 出力するレコード
        /// </summary>
        public ExportTarget ExportTarget { get; set; }

        /// <summary>
        /// 設定画面が最後に反映したスキーマの世代
        /// </summary>
        public long AllSchemaAge { get; set; }

        public Encoding GetEncoding()
        {
            switch (CharCode)
            {
                case ExportCharCode.Utf8:
                    // The true argument makes the encoding supply a byte order mark as its
                    // preamble.
                    return new UTF8Encoding(true);
                default:
                    // Every code other than Utf8, including ShiftJis, maps to code page 932.
                    return Encoding.GetEncoding(932);
            }
        }

        /// <summary>
        /// 形式に合う拡張子（"." 付き）
        /// </summary>
        public string GetExt()
        {
            // Any format other than Tsv gets ".csv", not only Csv.
            return Format == ExportFormat.Tsv ? ".tsv" : ".csv";
        }

        /// <summary>
        /// ファイル選択ダイアログのフィルター
        /// </summary>
        public string GetFilterString()
        {
            // The filter is made of label and pattern pairs joined by "|". Each format offers its
            // own file type plus all files.
            return Format == ExportFormat.Tsv
                ? "TSVファイル (*.tsv)|*.tsv|すべてのファイル (*.*)|*.*"
                : "CSVファイル (*.csv)|*.csv|すべてのファイル (*.*)|*.*";
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
