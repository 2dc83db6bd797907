/*
 * Gives typed access to the rows of the shared table whose row keys start with one prefix. Each
 * entity is stored as serialized bytes in a RealEntity row under the single partition "-". Point
 * reads go through a per-key cache of bytes and ETag that a storage read fills. Committed writes
 * refresh or remove cache entries through callbacks that TableContext runs, and notifications from
 * other instances remove entries. Write methods here only append to a batch and return those
 * callbacks.
 */
namespace WebApiCommon.Azure.AtomicTable
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.WindowsAzure.Storage.Table.Queryable;
    using WebApiCommon.Azure.Storage;
    using Storage = Microsoft.WindowsAzure.Storage;
    using Table = Microsoft.WindowsAzure.Storage.Table;
    using JsonUtility = UtilitiesLib.Basic.JsonUtility;

    /// <summary>
    /// Row shape: Bytes holds the serialized entity, and Type records the entity's full type name
    /// when it is written.
    /// </summary>
    public class RealEntity : Table.TableEntity
    {
        public byte[] Bytes
        {
            get;
            set;
        }

        public string Type
        {
            get;
            set;
        }
    }

    public class TableEntityStore<TKey, TEntity> : ITableEntityStore where TEntity : class
    {
        /// <summary>
        /// Every row of every store uses this partition, which lets a single batch mix operations
        /// from several stores.
        /// </summary>
        private const string PartitionKey = "-";

        /// <summary>
        /// The cache keeps bytes rather than objects, so each read deserializes a new instance and
        /// callers cannot change cached state by mutating an entity.
        /// </summary>
        private class ByteData
        {
            public string ETag { get; set; }
            public byte[] Bytes { get; set; }
        }

        private readonly AbstractAtomicTable _atomicTable;
        private readonly string _keyPrefix;
        private readonly string _keyPrefixNext;

        private readonly Func<TKey, string> _keyToAzureKeyFunc;
        private readonly Func<string, TKey> _azureKeyToKeyFunc;

        /// <summary>
        /// Guarded by locking on itself; the lock is released before any await.
        /// </summary>
        private readonly Dictionary<TKey, ByteData> _entityDic = new Dictionary<TKey, ByteData>();

        private TableAccessor Accessor => _atomicTable.Accessor;

        public AbstractAtomicTable Table => _atomicTable;

        internal TableEntityStore(AbstractAtomicTable atomicTable, string keyPrefix, Func<TKey, string> keyToAzureKeyFunc, Func<string, TKey> azureKeyToKeyFunc)
        {
            // An empty prefix is rejected too, since GetNextKey would index position -1.
            if (string.IsNullOrEmpty(keyPrefix))
            {
                throw new ArgumentNullException(nameof(keyPrefix));
            }

            _atomicTable = atomicTable;
            _keyPrefix = keyPrefix;
            _keyPrefixNext = GetNextKey(keyPrefix);

            _keyToAzureKeyFunc = keyToAzureKeyFunc;
            _azureKeyToKeyFunc = azureKeyToKeyFunc;
        }

        /// <summary>
        /// Raises the last character by one; for example, "user" becomes "uses", so the range from
        /// "user" up to but not including "uses" holds exactly the keys that start with "user".
        /// </summary>
        private static string GetNextKey(string key)
        {
            var sb = new StringBuilder(key);
            int i = key.Length - 1;
            var c = sb[i];
            sb[i] = (char)(c + 1);
            return sb.ToString();
        }


        public TableEntityPack<TKey, TEntity> NewEntityPack(TKey key, TEntity entity)
        {
            return new TableEntityPack<TKey, TEntity>(key, entity, null, this);
        }

        /// <summary>
        /// Runs a synchronous range query over this store's prefix. It neither reads nor fills the
        /// cache. Rows whose bytes deserialize to null are dropped, and keyToAzureKeyFunc must
        /// produce prefixed keys for rows to be listed here.
        /// </summary>
        public TableEntityPack<TKey, TEntity>[] GetEntityPacks()
        {
            var cloudTable = Accessor.GetCloudTable();
            var query = from realEntity in cloudTable.CreateQuery<RealEntity>()
                        where realEntity.PartitionKey == PartitionKey && string.Compare(realEntity.RowKey, _keyPrefix, StringComparison.Ordinal) >= 0 && string.Compare(realEntity.RowKey, _keyPrefixNext, StringComparison.Ordinal) < 0
                        select realEntity;

            var list = query
                    .AsTableQuery()
                    .Execute()
                    .Select(RealEntityToEntity)
                    .Where(pack => pack?.Entity != null);

            return list.ToArray();
        }

        public TEntity[] GetEntities()
        {
            var entityPacks = GetEntityPacks();
            var list = entityPacks.Select(pack => pack.Entity);
            return list.ToArray();
        }

        /// <summary>
        /// Returns null when the bytes deserialize to null, which the caller's filter then removes.
        /// </summary>
        private TableEntityPack<TKey, TEntity> RealEntityToEntity(RealEntity realEntity)
        {
            var key = _azureKeyToKeyFunc(realEntity.RowKey);
            var entity = BytesToEntity(realEntity.Bytes);
            if (entity == null)
            {
                return null;
            }

            return new TableEntityPack<TKey, TEntity>(key, entity, realEntity.ETag, this);
        }

        public async Task<TableEntityPack<TKey, TEntity>> GetEntityPackFromAzureKey(string azureKey)
        {
            var key = _azureKeyToKeyFunc(azureKey);
            return await GetEntityPack(key);
        }

        /// <summary>
        /// Returns null both when the row is missing and when the storage read failed.
        /// </summary>
        public async Task<TableEntityPack<TKey, TEntity>> GetEntityPack(TKey key)
        {
            var data = await GetByteData(key);
            if (data == null)
            {
                return null;
            }

            return GetEntityPack(key, data);
        }

        public async Task<TEntity> GetEntity(TKey key)
        {
            var entityPack = await GetEntityPack(key);
            return entityPack?.Entity;
        }

        /// <summary>
        /// A cache hit is returned with no check against storage. On a miss the row is fetched and
        /// cached, and any StorageException gives null, the same as a missing row.
        /// </summary>
        private async Task<ByteData> GetByteData(TKey key)
        {
            lock (_entityDic)
            {
                if (_entityDic.TryGetValue(key, out var data))
                {
                    return data;
                }
            }

            try
            {
                string azureKey = _keyToAzureKeyFunc(key);
                var table = Accessor.GetCloudTable();
                var operation = Table::TableOperation.Retrieve<RealEntity>(PartitionKey, azureKey);
                var tableResult = await table.ExecuteAsync(operation);
                var realEntity = tableResult.Result as RealEntity;
                if (realEntity == null)
                {
                    return null;
                }

                return SetEntity(key, realEntity);
            }
            catch (Storage.StorageException)
            {
            }

            return null;
        }

        private TableEntityPack<TKey, TEntity> GetEntityPack(TKey key, ByteData data)
        {
            var entity = ByteDataToEntity(data);
            return new TableEntityPack<TKey, TEntity>(key, entity, data.ETag, this);
        }

        /// <summary>
        /// Copies the pack's ETag onto the row, so replace and delete apply only while the stored
        /// row still has that version.
        /// </summary>
        private RealEntity GetRealEntity(TableEntityPack<TKey, TEntity> entityPack)
        {
            var data = EntityToByteData(entityPack.Entity, entityPack.ETag);

            var realEntity = new RealEntity
            {
                PartitionKey = PartitionKey,
                RowKey = _keyToAzureKeyFunc(entityPack.Key),
                ETag = entityPack.ETag,
                Bytes = data.Bytes,
                Type = typeof(TEntity).FullName
            };

            return realEntity;
        }

        /// <summary>
        /// Overwrites any cached entry for the key with the row's bytes and ETag.
        /// </summary>
        private ByteData SetEntity(TKey key, RealEntity realEntity)
        {
            lock (_entityDic)
            {
                var data = new ByteData()
                {
                    ETag = realEntity.ETag,
                    Bytes = realEntity.Bytes
                };

                _entityDic[key] = data;
                return data;
            }
        }

        public void ClearCache()
        {
            lock (_entityDic)
            {
                _entityDic.Clear();
            }
        }

        private void RemoveEntity(TKey key)
        {
            lock (_entityDic)
            {
                _entityDic.Remove(key);
            }
        }

        internal string GetPrefixAndAzureKey(TKey key)
        {
            var azureKey = _keyToAzureKeyFunc(key);
            var prefixAndKey = AbstractAtomicTable.GetPrefixAndAzureKey(_keyPrefix, azureKey);
            return prefixAndKey;
        }

        /// <summary>
        /// Called for keys changed by other instances; the next read of that key then goes to
        /// storage.
        /// </summary>
        public void EntityChanged(string azureKey)
        {
            var key = _azureKeyToKeyFunc(azureKey);
            RemoveEntity(key);
        }

        private static TEntity ByteDataToEntity(ByteData data)
        {
            return BytesToEntity(data.Bytes);
        }

        private static TEntity BytesToEntity(byte[] bytes)
        {
            return JsonUtility.Deserialize<TEntity>(bytes);
        }

        private static ByteData EntityToByteData(TEntity entity, string etag)
        {
            var data = new ByteData()
            {
                Bytes = JsonUtility.Serialize(entity),
                ETag = etag
            };

            return data;
        }

        //================================================================================

        internal Action AddEntityOperation(TableEntityPack<TKey, TEntity> entityPack, Table.TableBatchOperation batchOperation)
        {
            // The callback caches this row's bytes only after the whole batch has succeeded.
            var realEntity = GetRealEntity(entityPack);
            batchOperation.Insert(realEntity);

            return new Action(() => SetEntity(entityPack.Key, realEntity));
        }

        internal Action UpdateEntityOperation(TableEntityPack<TKey, TEntity> entityPack, Table.TableBatchOperation batchOperation)
        {
            var realEntity = GetRealEntity(entityPack);
            batchOperation.Replace(realEntity);

            return new Action(() => SetEntity(entityPack.Key, realEntity));
        }

        internal Action DeleteEntityOperation(TableEntityPack<TKey, TEntity> entityPack, Table.TableBatchOperation batchOperation)
        {
            var realEntity = GetRealEntity(entityPack);
            // Deletes by the pack's ETag; the callback then drops the key from the cache.
            batchOperation.Delete(realEntity);

            return new Action(() => RemoveEntity(entityPack.Key));
        }

        //================================================================================

        public async Task ForceDelete(TKey key)
        {
            // Deletes outside any batch with ETag "*", which matches any stored version. A missing
            // row is not an error. The cache entry is removed and other instances are notified
            // even when nothing was deleted.
            var table = Accessor.GetCloudTable();
            var realEntity = new RealEntity
            {
                PartitionKey = PartitionKey,
                RowKey = _keyToAzureKeyFunc(key),
                ETag = "*"
            };

            var operation = Table::TableOperation.Delete(realEntity);
            try
            {
                await table.ExecuteAsync(operation);
            }
            catch (Storage.StorageException e) when (e.IsNotFound())
            {
            }

            RemoveEntity(key);

            var prefixAndKeys = new string[] { GetPrefixAndAzureKey(key) };

            await _atomicTable.SendEntityChanged(prefixAndKeys);
        }

    }

}
