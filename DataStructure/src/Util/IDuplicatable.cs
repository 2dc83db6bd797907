/*
 * Copy contract: Duplicate takes an untyped context object and returns an object.
 */
namespace DataStructure.Util
{
    public interface IDuplicatable
    {
        object Duplicate(object context);
    }
}
