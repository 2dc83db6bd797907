using DataStructure;
using DataStructure.Sorting;
using DataStructure.Util;
using UiSupporting;
using UiSupporting.ConditionFormula;

namespace Main.Output.Mapping
{
    /// <summary>
    /// 出力先の帳票に設定するマッピング情報のシリアライズクラス
    /// </summary>
    public class MappingDataContent
    {
        /// <summary>出力先のシートインデックス</summary>
        public int OutputSheetIndex { get; set; }

        /// <summary>割り当てた最新の独自値番号</summary>
        public long LastCustomKeyNo { get; set; }

        /// <summary>
        /// 表示要素のリスト
        /// </summary>
        public MappingElementContent[] Elements { get; set; }

        /// <summary>印字先ラベル用設定</summary>
        public LabelSettingData LabelSetting { get; set; }
    }
}
