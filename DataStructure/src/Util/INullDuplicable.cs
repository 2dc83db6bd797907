namespace DataStructure.Util
{
    /// <summary>
    /// Marks an object that is not carried over to a duplicate: DataUtility.Duplicate gives null
    /// for it (cached calculation results are computed again).
    /// </summary>
    public interface INullDuplicable
    {
    }
}
