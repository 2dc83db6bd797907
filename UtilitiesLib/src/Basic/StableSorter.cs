/*
 * Collects items with keys, then Sort returns them ordered by key, with ties kept in insertion
 * order. If any key is not IComparable, or keys differ in runtime type, the whole sort uses the
 * string keys instead. Null keys are stored but never trigger that switch.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace UtilitiesLib.Basic {
	/// <summary>安定なソートを行う。十分メモリと時間があれば任意の型でソートできる。</summary>
	public class StableSorter<T> {

		private class Element {
			/// <summary>
			/// Insertion position, used as the tie-breaker that makes the sort stable.
			/// </summary>
			public int Index { get; set; }
			public object? Key { get; set; }
			public string? StrKey { get; set; }
			public T Item { get; set; }
		}

		private readonly List<Element> _list = new List<Element>();
		private readonly Comparer _comparer;
		private System.Type? _keyType;
		/// <summary>
		/// Once set, this flag is never cleared, so a single mismatched key switches every later
		/// Sort to string keys.
		/// </summary>
		private bool _invalidKey;

		public StableSorter(Comparer? comparer = null) {
			// Comparer.Default compares through IComparable and places null before any other
			// value.
			if (comparer == null)
				comparer = Comparer.Default;
			_comparer = comparer;
		}

		public void Add(T item, object? key, string? strKey = null) {
			if (key != null && !_invalidKey) {
				if (!(key is System.IComparable)) {
					_invalidKey = true;
				} else {
					var type = key.GetType();
					if (_keyType == null)
						_keyType = type;
					else if (_keyType != type)
						_invalidKey = true;
				}
			}

			var index = _list.Count;
			_list.Add(new Element {
				Index = index,
				Key = key,
				StrKey = strKey,
				Item = item
			});
		}

		public T[] Sort() {
			if (_invalidKey)
				_list.Sort(StrKeyComparison);
			else
				_list.Sort(KeyComparison);

			return _list.Select(element => element.Item).ToArray();
		}

		private int KeyComparison(Element element1, Element element2) {
			var ret = _comparer.Compare(element1.Key, element2.Key);
			// The index difference is nonzero for distinct entries, so List.Sort, which is not
			// stable, never sees a tie. Example: keys 2, 1, 2 added as a, b, c sort to b, a, c.
			if (ret == 0)
				return element1.Index - element2.Index;
			return ret;
		}

		private int StrKeyComparison(Element element1, Element element2) {
			// Items added without a string key have a null StrKey and sort first.
			var ret = _comparer.Compare(element1.StrKey, element2.StrKey);
			if (ret == 0)
				return element1.Index - element2.Index;
			return ret;
		}
	}
}
