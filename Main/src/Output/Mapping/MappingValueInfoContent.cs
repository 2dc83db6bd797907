using DataStructure;
using DataStructure.Util;
using Main.Output.CustomItem;
using UiSupporting;

namespace Main.Output.Mapping
{
    /// <summary>
    /// 帳票に出す値
    /// </summary>
    public class MappingValueInfoContent
    {
        /// <summary>種別</summary>
        public MappingValueType ValueType { get; set; }

        /// <summary>
        /// 値の繰り返し
        /// </summary>
        public MappingMultiValueInfo MultiValueInfo { get; set; }

        /// <summary>
        /// 独自値 フィールド値
        /// </summary>
        public int Field { get; set; }

        /// <summary>
        /// 独自値 独自値情報
        /// </summary>
        public CustomItemInfoContent CustomItemInfo { get; set; }

        /// <summary>
        /// 独自値 独自値が何割当目か
        /// </summary>
        public long CustomKeyNo { get; set; }
    }
}
