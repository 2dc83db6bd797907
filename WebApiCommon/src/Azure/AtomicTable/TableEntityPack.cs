/*
 * Carries one entity with its key, the ETag it was read with, and the store that owns it;
 * TableContext uses the ETag for concurrency checks when it queues writes.
 */
namespace WebApiCommon.Azure.AtomicTable
{
    public class TableEntityPack<TKey, TEntity> where TEntity : class
    {
        public TKey Key
        {
            get;
        }

        public TEntity Entity
        {
            get;
            private set;
        }

        /// <summary>
        /// Null for packs built by NewEntityPack, which are meant for inserts.
        /// </summary>
        public string ETag
        {
            get;
        }

        public TableEntityStore<TKey, TEntity> Store
        {
            get;
        }

        internal TableEntityPack(TKey key, TEntity entity, string etag, TableEntityStore<TKey, TEntity> store)
        {
            Key = key;
            Entity = entity;
            ETag = etag;
            Store = store;
        }

        /// <summary>
        /// A value that is not a TEntity, null included, is ignored and the current entity is kept.
        /// </summary>
        public void SetEntity(object entity)
        {
            if (!(entity is TEntity typedEntity))
            {
                return;
            }

            Entity = typedEntity;
        }
    }
}
