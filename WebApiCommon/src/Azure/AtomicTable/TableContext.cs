/*
 * Gathers one attempt's inserts, replaces and deletes into a single table batch. Alongside it
 * keeps the matching cache-update callbacks and the prefixed keys that will be announced.
 * ProcessTable creates one per attempt and passes it to caller logic. That logic checks conditions
 * with Consist and queues writes through the Add, Update and Delete methods. Commit runs the
 * batch, then the callbacks, and always clears all three lists.
 */
namespace WebApiCommon.Azure.AtomicTable
{
    using Storage = Microsoft.WindowsAzure.Storage;
    using Table = Microsoft.WindowsAzure.Storage.Table;
    using System;
    using System.Threading.Tasks;
    using System.Runtime.CompilerServices;
    using System.Collections.Generic;
    using WebApiCommon.Azure.Storage;

    public class TableContext
    {
        public const int EgtMax = 90;

        /// <summary>
        /// Index of the attempt that created this context, starting at 0.
        /// </summary>
        public int RetryCount
        {
            get;
        }

        /// <summary>
        /// These three lists grow together, one entry each per queued entity operation.
        /// </summary>
        private readonly Table.TableBatchOperation _batchOperation = new Table.TableBatchOperation();
        private readonly List<Action> _committedActionList = new List<Action>();
        private readonly List<string> _prefixAndKeyList = new List<string>();

        public TableContext(int retryCount)
        {
            RetryCount = retryCount;
        }

        public bool ShouldCommit()
        {
            return _batchOperation.Count > 0;
        }

        /// <summary>
        /// Queues an insert; if the row already exists the batch fails with a conflict and
        /// ProcessTable retries.
        /// </summary>
        public void AddEntity<TKey, TEntity>(TableEntityPack<TKey, TEntity> entityPack) where TEntity : class
        {
            var store = entityPack.Store;
            var committedAction = store.AddEntityOperation(entityPack, _batchOperation);
            _committedActionList.Add(committedAction);

            AddPrefixAndKey(store, entityPack.Key);
        }

        /// <summary>
        /// Queues a replace carrying the pack's ETag; if the row changed since it was read, the
        /// batch fails with a conflict and the attempt is retried.
        /// </summary>
        public void UpdateEntity<TKey, TEntity>(TableEntityPack<TKey, TEntity> entityPack) where TEntity : class
        {
            var store = entityPack.Store;
            var committedAction = store.UpdateEntityOperation(entityPack, _batchOperation);
            _committedActionList.Add(committedAction);

            AddPrefixAndKey(store, entityPack.Key);
        }

        /// <summary>
        /// Queues a delete carrying the pack's ETag; on success the callback removes the key from
        /// the store's cache.
        /// </summary>
        public void DeleteEntity<TKey, TEntity>(TableEntityPack<TKey, TEntity> entityPack) where TEntity : class
        {
            var store = entityPack.Store;
            var committedAction = store.DeleteEntityOperation(entityPack, _batchOperation);
            _committedActionList.Add(committedAction);

            AddPrefixAndKey(store, entityPack.Key);
        }

        private void AddPrefixAndKey<TKey, TEntity>(TableEntityStore<TKey, TEntity> store, TKey key) where TEntity : class
        {
            var prefixAndKey = store.GetPrefixAndAzureKey(key);
            _prefixAndKeyList.Add(prefixAndKey);
        }

        internal string[] GetTargetPrefixAndKeys()
        {
            return _prefixAndKeyList.ToArray();
        }

        /// <summary>
        /// Returns true with nothing to do when the batch is empty. After a successful batch, the
        /// callbacks update caches, so caches change only after storage has. Conflict or not-found
        /// errors, as judged by IsConflict and IsNotFound, return false; any other storage error
        /// propagates. The finally block empties the lists either way.
        /// </summary>
        internal async Task<bool> Commit(Table.CloudTable table)
        {
            if (!ShouldCommit())
            {
                return true;
            }

            try
            {
                await table.ExecuteBatchAsync(_batchOperation);

                foreach (var committedAction in _committedActionList)
                {
                    committedAction();
                }
            }
            catch (Storage.StorageException e) when (e.IsConflict() || e.IsNotFound())
            {
                return false;
            }
            finally
            {
                _batchOperation.Clear();
                _committedActionList.Clear();
                _prefixAndKeyList.Clear();
            }

            return true;
        }

        //================================================================================

        public void Consist(bool condition, [CallerFilePath]string filePath = null, [CallerLineNumber]int line = 0)
        {
            if (!condition)
            {
                throw new ConsistencyException(this, filePath, line);
            }
        }

    }

}
