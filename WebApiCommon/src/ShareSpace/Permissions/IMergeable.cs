/*
 * Combines a value with a parent of the same type, returning T.
 */
namespace WebApiCommon.ShareSpace.Permissions
{
    public interface IMergeable<T>
    {
        T Merge(T parent);
    }
}
