using CommonData;

namespace DataStructure.Aggregate
{
    /// <summary>
    /// 集計の種類
    /// </summary>
    public enum AggregateType
    {
        /// <summary> データ個数 </summary>
        [Name("データ個数")] Count,
        /// <summary> 最小 </summary>
        [Name("最小")] Min,
        /// <summary> 最大 </summary>
        [Name("最大")] Max,
        /// <summary> 合計 </summary>
        [Name("合計")] Sum,
        /// <summary> 平均 </summary>
        [Name("平均")] Avg,
        /// <summary> 標準偏差 </summary>
        [Name("標準偏差")] StDevP,
        /// <summary> 不偏標準偏差 </summary>
        [Name("不偏標準偏差")] StDev,
        /// <summary> 分散 </summary>
        [Name("分散")] VarP,
        /// <summary> 不偏分散 </summary>
        [Name("不偏分散")] Var,
    }
}
