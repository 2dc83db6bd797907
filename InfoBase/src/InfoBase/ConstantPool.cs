/*
 * Packs a set of strings into one shared character pool and maps each string to its start and
 * length in it. A writer calls Set for every string, then BuildPool, then GetPosition. A reader is
 * built from stored pool bytes and calls GetString. Each constructor leaves one of the two fields
 * null, so an instance can serve only one of these roles. StartAndLen can pack a position into a
 * single byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UtilitiesLib.Basic;

namespace InfoBase
{
    internal class ConstantPool
    {
        private readonly Dictionary<string, StartAndLen> _positionDic;
        private readonly char[] _pool;

        public ConstantPool()
        {
            this._positionDic = new Dictionary<string, StartAndLen>();
            this._pool = null;
        }

        public ConstantPool(byte[] bytes)
        {
            this._positionDic = null;
            this._pool = bytes.BytesToChars();
        }

        public void Set(string address)
        {
            // Registers the string with an empty position, and repeated strings collapse into one
            // key. BuildPool fills in the real position later.
            this._positionDic[address] = StartAndLen.Empty;
        }

        public byte[] BuildPool()
        {
            // 要素を長い順にソートする
            var sorted = this._positionDic.Keys.ToArray();
            // Longest first, so a shorter string can be found inside one already placed. With
            // "ABCD" and "BC", "BC" reuses start 1, length 2 instead of growing the pool.
            Array.Sort(sorted, (a, b) => b.Length - a.Length);

            var pool = new List<char>();

            // 「長さ順ソートされた要素」が「連結後のプール」内で一致したら、重複するプールは作らない
            foreach (var s in sorted)
            {
                var startAndLen = FindPool(pool, s);
                if (startAndLen.IsEmpty)
                {
                    startAndLen = new StartAndLen(pool.Count, s.Length);
                    pool.AddRange(s);
                }

                this._positionDic[s] = startAndLen;
            }

            return pool.CharsToBytes();
        }

        private static StartAndLen FindPool(IList<char> pool, string key)
        {
            // If the key is longer than the pool, maxStart is negative, the loop is skipped and
            // Empty is returned.
            var maxStart = pool.Count - key.Length;
            var keyLen = key.Length;
            for (var start = 0; start <= maxStart; ++start)
            {
                var result = true;
                for (var i = 0; i < keyLen; ++i)
                {
                    if (pool[start + i] != key[i])
                    {
                        result = false;
                        break;
                    }
                }

                if (result)
                {
                    return new StartAndLen(start, keyLen);
                }
            }

            return StartAndLen.Empty;
        }

        public StartAndLen GetPosition(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return StartAndLen.Empty;
            }

            // Before BuildPool this gives Empty for a registered string. An unregistered string
            // makes the dictionary indexer throw KeyNotFoundException.
            return this._positionDic[address];
        }

        public string GetString(StartAndLen startAndLen)
        {
            // A range reaching outside the pool yields "" instead of an exception.
            if (startAndLen.Start < 0 || startAndLen.Len < 0 || this._pool.Length < startAndLen.Start + startAndLen.Len)
            {
                return "";
            }

            return new string(this._pool, startAndLen.Start, startAndLen.Len);
        }
    }

    internal struct StartAndLen
    {
        public static readonly StartAndLen Empty = new StartAndLen(0, 0);

        public int Start;
        public int Len;

        public bool IsEmpty { get { return this.Equals(Empty); } }

        public StartAndLen(int start, int len)
        {
            this.Start = start;
            this.Len = len;
        }

        /// <summary>
        /// Start takes the high four bits and Len the low four. For example, Start 3 and Len 5 give
        /// 0x35. Each value round-trips only within 0 to 15.
        /// </summary>
        public byte Serialize()
        {
            return (byte)((this.Start << 4) | this.Len);
        }

        public static StartAndLen Deserialize(byte b)
        {
            return new StartAndLen
            {
                Start = (b >> 4) & 15,
                Len = b & 15,
            };
        }
    }
}
