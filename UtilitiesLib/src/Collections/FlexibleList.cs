using System;
using System.Collections;
using System.Collections.Generic;

namespace UtilitiesLib.Collections {
	/// <summary>
	/// 添字がCount以上でも読み書きできるリスト。足りない分は伸ばし、新しい要素は factory で作る
	/// (factoryがnullならdefault)。
	/// </summary>
	public class FlexibleList<T> : IList<T> {
		private readonly List<T> _list = new List<T>();
		private readonly Func<T>? _factory;

		public FlexibleList() : this(null) {
		}

		public FlexibleList(Func<T>? factory) {
			_factory = factory;
		}

		public int Count => _list.Count;

		bool ICollection<T>.IsReadOnly => false;

		/// <summary>範囲外を読むと、そこまで伸ばしてから返す</summary>
		public T this[int index] {
			get {
				// A read past the end grows the list: on an empty list, this[2] leaves Count at 3.
				Extend(index + 1);
				return _list[index];
			}
			set {
				Extend(index + 1);
				_list[index] = value;
			}
		}

		/// <summary>要素数をcountにする。多いときはcanShrinkのときだけ切り詰める</summary>
		public void SetCount(int count, bool canShrink = true) {
			if (count < _list.Count) {
				// With canShrink false, a longer list is left as it is.
				if (canShrink) _list.RemoveRange(count, _list.Count - count);
			} else {
				Extend(count);
			}
		}

		private void Extend(int count) {
			while (_list.Count < count)
				_list.Add(_factory == null ? default! : _factory());
		}

		public void Add(T item) => _list.Add(item);

		public void Clear() => _list.Clear();

		public bool Contains(T item) => _list.Contains(item);

		public void CopyTo(T[] array, int arrayIndex) => _list.CopyTo(array, arrayIndex);

		public int IndexOf(T item) => _list.IndexOf(item);

		public void Insert(int index, T item) {
			// Pads up to index first, so with Count 2, Insert(5, x) fills 2..4 and puts x at 5.
			Extend(index);
			_list.Insert(index, item);
		}

		public bool Remove(T item) => _list.Remove(item);

		/// <summary>
		/// Not extended; an index past the end throws as List does.
		/// </summary>
		public void RemoveAt(int index) => _list.RemoveAt(index);

		public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
