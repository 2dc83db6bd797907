/*
 * Describes one output template entry: fixed identifying fields plus a Template holding the
 * workbook and its mapping, loaded only when needed. LoadTemplateData fetches and caches that
 * Template through OutputManager on first use, and SetTemplateData can supply it directly. The
 * nested Template class turns a workbook and mapping into one byte array and back. GetBytes writes
 * the workbook bytes, then the mapping content, then a small info record; GetTemplate reads them
 * in the same order, so the two must change together.
 */
using System.Threading.Tasks;
using Aspose.Cells;
using CommonData;
using DataStructure;
using DataStructure.Keys;
using DataStructure.Util;
using Main.Output.Mapping;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;

namespace Main.Output {
    /// <summary>
    /// 出力テンプレートデータ
    /// </summary>
    public class OutputTemplateData {
        /// <summary>
        /// 未登録の出力テンプレートのテンプレートIDの値。
        /// </summary>
        internal const long UninitializedTemplateId = 0;
        
        /// <summary>
        /// Cached template; null until loaded or set. It stays null after a failed load, so the
        /// next LoadTemplateData call tries again.
        /// </summary>
        private Template _template;

        /// <summary>
        /// ID。
        /// </summary>
        public TemplateDataId Id { get; }

        /// <summary>
        /// レイアウト名。
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// 対象のテーブル。
        /// </summary>
        public ITable TargetTable { get; }

        /// <summary>
        /// マッピング種別。
        /// </summary>
        public MappingType MappingType { get; }

        /// <summary>
        /// テンプレートID。
        /// </summary>
        public long TemplateId { get; }

        /// <summary>
        /// 出力ファイル名。
        /// </summary>
        public string CustomFileNameFormula { get; }
        
        /// <summary>
        /// マクロを含んでいるなら、true。
        /// <para>テンプレートデータを読み込んでいなとfalseを返す。</para>
        /// </summary>
        public bool ContainsMacro => _template?.ContainsMacro ?? false;

        /// <summary>
        /// True for one-off templates made without a name, which OutputManager returns without
        /// storing.
        /// </summary>
        public bool IsUnregistered => Id == TemplateDataId.UnregisteredId;

        /// <summary>
        /// Name may be null for unregistered templates, which then show a fixed placeholder.
        /// </summary>
        public string DisplayName => Name ?? "(未登録のテンプレート)";

        public string MappingTypeName => NameAttribute.GetName(MappingType);

        public OutputTemplateData(TemplateDataId id, string name, ITable table, MappingType mappingType, string customFileNameFormula, long templateId = UninitializedTemplateId) {
            Id = id;
            Name = name;
            TargetTable = table;
            MappingType = mappingType;
            TemplateId = templateId;
            CustomFileNameFormula = customFileNameFormula;
        }

        /// <summary>
        /// 出力テンプレートコンテンツの項目コンテンツを取得する。
        /// </summary>
        /// <returns>出力テンプレートコンテンツの項目コンテンツ。</returns>
        public OutputTemplateItemContent GetContent() {
            // Converts back to the stored entry form; TargetTable must be non-null because its Id
            // is read.
            return new OutputTemplateItemContent {
                Table = TargetTable.Id.Value,
                MappingType = MappingType,
                Id = Id.Value,
                Name = Name,
                TemplateId = TemplateId,
                CustomFileNameFormula = CustomFileNameFormula
            };
        }

        /// <summary>
        /// テンプレートデータを設定する。
        /// </summary>
        /// <param name="workbookData">ワークブックデータ。</param>
        /// <param name="mappingData">マッピングデータ。</param>
        public void SetTemplateData(WorkbookData workbookData, MappingData mappingData) {
            _template = new Template {
                WorkbookData = workbookData,
                MappingData = mappingData
            };
        }

        /// <summary>
        /// テンプレートデータの読み込みを行う。
        /// </summary>
        /// <param name="uiGlobal">UI共通。</param>
        /// <param name="manager">出力マネージャー。</param>
        /// <returns>ロードしたテンプレートデータのTask。</returns>
        public async Task<Template> LoadTemplateData(UiSupporting.UiGlobal uiGlobal, OutputManager manager) {
            if (_template == null) {
                _template = await manager.GetTemplate(uiGlobal, TemplateId, TargetTable, MappingType);
            }
            return _template;
        }

        /// <summary>
        /// テンプレートデータクラス。
        /// <para>出力プレビュー画面との情報交換や出力で利用するデータ。</para>
        /// </summary>
        public class Template {
            /// <summary>
            /// 読み込み時に難読化するならtrue。
            /// <para>ただし、Excelテンプレートのみで、
            /// マッピングや設定値は暗号化せず。JSON形式にする。</para>
            /// </summary>
            private const bool ShouldScramble = true;

            /// <summary>
            /// ワークブックデータ。
            /// </summary>
            public WorkbookData WorkbookData { get; set; }

            /// <summary>
            /// ワークブック。
            /// </summary>
            public Workbook Workbook => WorkbookData?.Workbook;

            /// <summary>
            /// マクロを含んでいるならtrue。
            /// </summary>
            public bool ContainsMacro => WorkbookData?.ContainsMacro ?? false;

            /// <summary>
            /// マッピングデータ。
            /// </summary>
            public MappingData MappingData { get; set; }
            
            /// <summary>
            /// バイナリーへ変換する。
            /// </summary>
            /// <returns>バイナリーデータ。</returns>
            public byte[] GetBytes() {
                var workbookBinary = WorkbookManipulator.GetMemoryStream(Workbook, ContainsMacro).ToArray();
                var mappingContent = MappingData.GetContent();
                var templateInfo = new TemplateInfoContent {
                    ContainsMacro = ContainsMacro
                };

                // ShouldScramble is passed to both this writer and the reader in GetTemplate; both
                // sides must use the same value for the bytes to read back.
                var converter = new BinaryConverter(ShouldScramble);
                converter.WriteBytes(workbookBinary);
                converter.WriteObject(mappingContent);
                converter.WriteObject(templateInfo);
                return converter.GetBytes();
            }

            /// <summary>
            /// ファイルから読み込む。
            /// </summary>
            /// <param name="bytes">ファイルの内容。</param>
            /// <param name="table">対象のテーブル。</param>
            /// <param name="mappingType">マッピングタイプ。</param>
            /// <returns>ワークブック情報データ。</returns>
            public static Template GetTemplate(byte[] bytes, ITable table, MappingType mappingType) {
                var converter = new BinaryConverter(bytes, ShouldScramble);
                var workbookBytes = converter.ReadBytes();
                var mappingContent = converter.ReadObject<MappingDataContent>();
                // The info record comes last, so data that ends before it still loads through
                // ReadTemplateInfo.
                var templateInfo = ReadTemplateInfo(converter);

                var workbook = WorkbookManipulator.GetWorkbook(workbookBytes);
                var workbookData = new WorkbookData(workbook, templateInfo.ContainsMacro);
                // Only building the mapping against the table runs under the table's database
                // access lock; the workbook was already parsed above.
                using (table.Db.BeginAccessLock()) {
                    return new Template {
                        WorkbookData = workbookData,
                        MappingData = MappingData.Create(mappingType, mappingContent, table)
                    };
                }
            }

            /// <summary>
            /// Data that ends before the info record yields a default-constructed info, so
            /// ContainsMacro takes that object's default value.
            /// </summary>
            private static TemplateInfoContent ReadTemplateInfo(BinaryConverter converter) {
                try {
                    return converter.ReadObject<TemplateInfoContent>();
                }
                catch (System.IO.EndOfStreamException) {
                    return new TemplateInfoContent();
                }
            }
        }
    }
}
