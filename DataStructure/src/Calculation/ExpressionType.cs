using System;

namespace DataStructure.Calculation
{
    /// <summary>
    /// 表現のタイプ
    /// </summary>
    public enum ExpressionType
    {
        /// <summary> 計算のデータ型の表現 </summary>
        CalculationDataType,
        /// <summary> 計算の自動入力タイミングの表現 </summary>
        CalculationAutoInput,
        /// <summary> 自動付番の形式の表現 </summary>
        AutoNumberFormat,
        /// <summary> 条件の表現 </summary>
        Conditions,
        /// <summary> カスタム表示の文字列の表現 </summary>
        CustomText,
    }

    /// <summary>
    /// 式の表記形式
    /// </summary>
    public enum ExpressionFormat
    {
        /// <summary> 入力用 </summary>
        Input,
        /// <summary> 表示用 </summary>
        Display,
        /// <summary> 保存用 </summary>
        Save,
    }

    /// <summary>
    /// 使用されている値の種類
    /// </summary>
    [Flags]
    public enum ExpressionKind
    {
        /// <summary> なし </summary>
        None,
        /// <summary> 現在日時を使用 </summary>
        Now,
        /// <summary> 今日の日付を使用 </summary>
        Today,
    }
}
