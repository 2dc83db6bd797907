using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UtilitiesLib.Collections {
	/// <summary>nullもキーにできる辞書の共通部分。nullキーの値は別に持つ</summary>
	public abstract class NullKeyDictionaryBase<TKey, TValue> : IDictionary<TKey, TValue> {
		/// <summary>
		/// Never holds the null key; that entry lives in the two fields below.
		/// </summary>
		private readonly Dictionary<TKey, TValue> _dictionary = new Dictionary<TKey, TValue>();
		private bool _hasNullKey;
		/// <summary>
		/// _hasNullKey tells a missing null key apart from a null key mapped to default.
		/// </summary>
		private TValue _nullKeyValue = default!;

		/// <summary>itemsをキーごとに入れる。ignoreDuplicateなら重複キーは先の値を残し、そうでなければArgumentException</summary>
		protected void AddItems(IEnumerable<TValue> items, Func<TValue, TKey> keySelector, bool ignoreDuplicate) {
			foreach (var item in items) {
				var key = keySelector(item);
				// Keys that repeat within items are handled the same way, so the first occurrence
				// wins.
				if (ignoreDuplicate && ContainsKey(key)) continue;
				Add(key, item);
			}
		}

		public TValue this[TKey key] {
			get {
				if (TryGetValue(key, out var value)) return value;
				throw new KeyNotFoundException();
			}
			set {
				if (key == null) {
					_hasNullKey = true;
					_nullKeyValue = value;
				} else {
					_dictionary[key] = value;
				}
			}
		}

		/// <summary>
		/// Keys and Values are fresh copies on every access, so changes to them do not reach the
		/// dictionary. The null key comes first, as in enumeration.
		/// </summary>
		public ICollection<TKey> Keys => (_hasNullKey ? new[] { default(TKey)! } : Enumerable.Empty<TKey>()).Concat(_dictionary.Keys).ToList();

		public ICollection<TValue> Values => (_hasNullKey ? new[] { _nullKeyValue } : Enumerable.Empty<TValue>()).Concat(_dictionary.Values).ToList();

		public int Count => _dictionary.Count + (_hasNullKey ? 1 : 0);

		public bool IsReadOnly => false;

		public void Add(TKey key, TValue value) {
			if (key == null) {
				// Matches Dictionary.Add, which throws ArgumentException for a key already
				// present.
				if (_hasNullKey) throw new ArgumentException("同じキーがすでにあります。", nameof(key));
				_hasNullKey = true;
				_nullKeyValue = value;
			} else {
				_dictionary.Add(key, value);
			}
		}

		public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

		public void Clear() {
			_dictionary.Clear();
			_hasNullKey = false;
			_nullKeyValue = default!;
		}

		public bool Contains(KeyValuePair<TKey, TValue> item) =>
			TryGetValue(item.Key, out var value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);

		public bool ContainsKey(TKey key) => key == null ? _hasNullKey : _dictionary.ContainsKey(key);

		public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) {
			foreach (var pair in this)
				array[arrayIndex++] = pair;
		}

		public bool Remove(TKey key) {
			if (key != null) return _dictionary.Remove(key);
			if (!_hasNullKey) return false;
			_hasNullKey = false;
			// Clears the value so the dictionary no longer references it.
			_nullKeyValue = default!;
			return true;
		}

		/// <summary>
		/// Removes only when both key and value match.
		/// </summary>
		public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);

		public bool TryGetValue(TKey key, out TValue value) {
			if (key != null) return _dictionary.TryGetValue(key, out value);
			// A missing key yields default, as Dictionary.TryGetValue does.
			value = _hasNullKey ? _nullKeyValue : default!;
			return _hasNullKey;
		}

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() {
			// The null-key pair is always yielded first, before the dictionary's own order.
			if (_hasNullKey) yield return new KeyValuePair<TKey, TValue>(default!, _nullKeyValue);
			foreach (var pair in _dictionary)
				yield return pair;
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>参照型のキーで、nullもキーにできる辞書</summary>
	public class NullableDictionary<TKey, TValue> : NullKeyDictionaryBase<TKey, TValue> where TKey : class {
		public static NullableDictionary<TKey, TValue> Create(IEnumerable<TValue> items, Func<TValue, TKey> keySelector, bool ignoreDuplicate) {
			var dictionary = new NullableDictionary<TKey, TValue>();
			dictionary.AddItems(items, keySelector, ignoreDuplicate);
			return dictionary;
		}
	}

	/// <summary>値型のキー(Nullable)で、nullもキーにできる辞書</summary>
	public class NullablePrimitiveDictionary<TKey, TValue> : NullKeyDictionaryBase<TKey?, TValue> where TKey : struct {
		public static NullablePrimitiveDictionary<TKey, TValue> Create(IEnumerable<TValue> items, Func<TValue, TKey?> keySelector, bool ignoreDuplicate) {
			var dictionary = new NullablePrimitiveDictionary<TKey, TValue>();
			dictionary.AddItems(items, keySelector, ignoreDuplicate);
			return dictionary;
		}
	}
}
