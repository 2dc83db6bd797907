namespace DataStructure {

    /// <summary>
    /// IValueList の拡張メソッド集。
    /// </summary>
    public static class ValueListExtensions {

        /// <summary>
        /// 値リスト名を返します。
        /// </summary>
        /// <param name="valueList"></param>
        /// <returns></returns>
        public static string GetName(this IValueList valueList) {
            return valueList.Data.Name;
        }

        /// <summary>
        /// 配列に含まれる要素を返します。
        /// </summary>
        /// <param name="valueList"></param>
        /// <returns></returns>
        public static object[] GetValues(this IValueList valueList) {
            // Boxes every element into a new object array, so callers get a copy they can modify
            // without touching the list.
            var values = valueList.Data.Values;
            var ret = new object[values.Length];
            for (int i = 0; i < ret.Length; i++) {
                ret[i] = values.GetValue(i);
            }
            return ret;
        }
    }
}
