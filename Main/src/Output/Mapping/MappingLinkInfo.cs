using DataStructure;

namespace Main.Output.Mapping
{
    /// <summary>
    /// マッピング 連鎖情報
    /// </summary>
    public class MappingLinkInfo
    {
        /// <summary>
        /// リンクレーヤで中継する目的テーブル
        /// (Tableはリンクレーヤで中継する目的テーブル
        ///  Fieldは１つ停止のレイヤにかかる結合フィールドで、
        ///  LinkInfoが指定されていればそこからまた接続する)
        /// </summary>
        public ITable Table { get; set; }

        /// <summary>
        /// Tableレに接続するフィールド 
        /// </summary>
        public IField Field { get; set; }

        /// <summary>
        /// 後続の連鎖情報
        /// </summary>
        public MappingLinkInfo LinkInfo { get; set; }
    }
}
