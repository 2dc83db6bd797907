namespace DataStructure.Util
{
    /// <summary>
    /// Marks a value that never changes after it is made; DataUtility.Duplicate shares such values
    /// instead of copying them.
    /// </summary>
    public interface IImmutable
    {
    }
}
