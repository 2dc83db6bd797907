/*
 * A dictionary from table and field key pairs to record id arrays. Clone builds a new dictionary
 * of the same size, reuses each key and passes each array through DataUtility.DuplicateArray.
 */
using DataStructure.Keys;
using DataStructure.Util;
using System.Collections.Generic;

namespace DataStructure.Impl
{
    /// <summary>
    /// 連携先におけるレコードを探索するための、スキーマ関係の辞書
    /// </summary>
    internal class LinkRefDictionary: Dictionary<TableIdAndFieldId, RecordId[]>, System.ICloneable
    {
        public LinkRefDictionary(): base()
        {
        }

        public LinkRefDictionary(int capacity): base(capacity)
        {
        }

        public object Clone()
        {
            // Sizing to the current count means adding every entry needs no growth.
            var newDic = new LinkRefDictionary(this.Count);
            foreach (KeyValuePair<TableIdAndFieldId, RecordId[]> pair in this)
            {
                TableIdAndFieldId key = pair.Key;
                RecordId[] newValue = DataUtility.DuplicateArray(pair.Value);
                newDic.Add(key, newValue);
            }
            return newDic;
        }
    }

}
