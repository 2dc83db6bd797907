using System;

namespace DataStructure
{
    /// <summary>
    /// 計算の自動入力のタイミング
    /// </summary>
    [Flags]
    public enum CalculationAutoInputTiming
    {
        /// <summary> なし </summary>
        None = 0,
        /// <summary> 初期値 </summary>
        InitialValue = 1,
        /// <summary> 新規レコード編集時 </summary>
        NewRecordEditing = 2,
        /// <summary> 既存レコード編集時 </summary>
        ExistingRecordEditing = 4,
    }
}
