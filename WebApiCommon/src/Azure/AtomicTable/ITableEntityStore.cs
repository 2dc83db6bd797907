/*
 * Lets AbstractAtomicTable evict cached entries by Azure key without knowing a store's key or
 * entity types.
 */
namespace WebApiCommon.Azure.AtomicTable
{
    internal interface ITableEntityStore
    {
        void EntityChanged(string azureKey);
    }
}
