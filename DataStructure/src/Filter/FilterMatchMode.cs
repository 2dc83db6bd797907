namespace DataStructure.Filter
{
    /// <summary>
    /// 絞込み条件の一致方法
    /// </summary>
    public enum FilterMatchMode
    {
        /// <summary> いずれかに一致 </summary>
        Any,
        /// <summary> すべてに一致 </summary>
        All,
    }
}
