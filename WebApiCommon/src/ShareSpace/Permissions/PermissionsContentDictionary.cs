/*
 * Dictionaries of permission entries that merge with a parent dictionary key by key, changing and
 * returning the child. The generic form merges each shared value through its own Merge, and the
 * bool form fills only null flags. Keys found only in the parent are copied in, and keys found
 * only in the child stay as they are.
 */
using System.Collections.Generic;

namespace WebApiCommon.ShareSpace.Permissions
{
    public class PermissionsContentDictionary<TKey, TValue> :
        Dictionary<TKey, TValue>,
        IMergeable<PermissionsContentDictionary<TKey, TValue>>
        where TValue : class, IMergeable<TValue>
    {
        public PermissionsContentDictionary<TKey, TValue> Merge(PermissionsContentDictionary<TKey, TValue> parent)
        {
            if (parent == null)
            {
                return this;
            }

            foreach (var pair in parent)
            {
                if (TryGetValue(pair.Key, out TValue value))
                {
                    // A key holding null takes the parent's value. A non-null value merges with
                    // the parent's; since the content classes return themselves, the child's
                    // object is kept with its gaps filled.
                    this[pair.Key] = value?.Merge(pair.Value) ?? pair.Value;
                }
                else
                {
                    // The parent's object is stored by reference, so a later Merge on this entry
                    // also changes the parent's entry.
                    this[pair.Key] = pair.Value;
                }
            }

            return this;
        }

        public TValue Get(TKey key)
        {
            // When the key is missing this returns default, which is null for these reference
            // values, instead of throwing as the indexer would.
            TryGetValue(key, out TValue value);
            return value;
        }
    }

    public class PermissionsBoolDictionary<TKey> :
        Dictionary<TKey, bool?>,
        IMergeable<PermissionsBoolDictionary<TKey>>
    {
        public PermissionsBoolDictionary<TKey> Merge(PermissionsBoolDictionary<TKey> parent)
        {
            if (parent == null)
            {
                return this;
            }

            foreach (var pair in parent)
            {
                if (TryGetValue(pair.Key, out var value))
                {
                    // A stored false is kept, and only a null value is replaced by the parent's.
                    this[pair.Key] = value ?? pair.Value;
                }
                else
                {
                    this[pair.Key] = pair.Value;
                }
            }

            return this;
        }
    }
}
