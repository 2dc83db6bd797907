using CommonData;

namespace DataStructure
{
    /// <summary>
    /// 表示書式
    /// </summary>
    public enum DataFormat
    {
        /// <summary> なし </summary>
        [Name("")] None = 0,
        /// <summary> 日付のみ </summary>
        [Name("日付のみ")] Date = 1,
        /// <summary> 日付と時分 </summary>
        [Name("日付と時分")] DateTime = 2,
        /// <summary> 日付と時分秒 </summary>
        [Name("日付と時分秒")] DateTimeSec = 3,
        /// <summary> 電話番号 </summary>
        [Name("電話番号")] Tel = 11,
        /// <summary> 郵便番号 </summary>
        [Name("郵便番号")] ZipCode = 12,
        /// <summary> 半角統一 </summary>
        [Name("半角統一")] Hankaku = 13,
        /// <summary> 全角統一 </summary>
        [Name("全角統一")] Zenkaku = 14,
        /// <summary> カスタム数値 </summary>
        [Name("カスタム数値")] CustomNumber = 21,
    }
}
