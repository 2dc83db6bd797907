using System;
using System.Collections;
using System.Collections.Generic;

namespace UtilitiesLib.Collections {
	/// <summary>
	/// IList&lt;T&gt;とIListの土台。派生クラスは件数・要素・列挙の3つを実装し、書き換えを許すものは
	/// ListSetItem/ListAdd/ListRemove/ListRemoveAtを上書きする(既定はNotSupportedException)。
	/// </summary>
	public abstract class AbstractList<T> : IList<T>, IList {
		protected abstract int ListGetCount();

		protected abstract T ListGetItem(int index);

		protected abstract IEnumerator<T> ListGetEnumerator();

		/// <summary>既定は先頭からの線形探索</summary>
		protected virtual int ListIndexOf(T item) {
			var count = ListGetCount();
			var comparer = EqualityComparer<T>.Default;
			for (var i = 0; i < count; i++)
				if (comparer.Equals(ListGetItem(i), item))
					return i;
			return -1;
		}

		protected virtual void ListSetItem(int index, T item) => throw new NotSupportedException();

		/// <summary>追加した位置を返す</summary>
		protected virtual int ListAdd(T item) => throw new NotSupportedException();

		protected virtual bool ListRemove(T item) => throw new NotSupportedException();

		protected virtual void ListRemoveAt(int index) => throw new NotSupportedException();

		public int Count => ListGetCount();

		public bool IsReadOnly => false;

		public T this[int index] {
			get => ListGetItem(index);
			set => ListSetItem(index, value);
		}

		/// <summary>
		/// The position returned by ListAdd is dropped here; only IList.Add passes it on.
		/// </summary>
		public void Add(T item) => ListAdd(item);

		public bool Remove(T item) => ListRemove(item);

		public void RemoveAt(int index) => ListRemoveAt(index);

		public int IndexOf(T item) => ListIndexOf(item);

		/// <summary>
		/// Goes through ListIndexOf, so overriding that also changes Contains and both IList
		/// lookups.
		/// </summary>
		public bool Contains(T item) => ListIndexOf(item) >= 0;

		/// <summary>
		/// Not virtual; IList.Insert routes here, so it throws as well.
		/// </summary>
		public void Insert(int index, T item) => throw new NotSupportedException();

		public void Clear() => throw new NotSupportedException();

		/// <summary>
		/// The array must have room for Count elements from arrayIndex; each slot is written
		/// through the array indexer.
		/// </summary>
		public void CopyTo(T[] array, int arrayIndex) {
			var count = ListGetCount();
			for (var i = 0; i < count; i++)
				array[arrayIndex + i] = ListGetItem(i);
		}

		public IEnumerator<T> GetEnumerator() => ListGetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => ListGetEnumerator();

		#region IList

		bool IList.IsFixedSize => false;

		bool ICollection.IsSynchronized => false;

		/// <summary>
		/// Locking on SyncRoot locks the list object itself.
		/// </summary>
		object ICollection.SyncRoot => this;

		object? IList.this[int index] {
			get => ListGetItem(index);
			// A wrong type gives InvalidCastException, and null for a value-type T gives
			// NullReferenceException.
			set => ListSetItem(index, (T)value!);
		}

		int IList.Add(object? value) => ListAdd((T)value!);

		/// <summary>
		/// A value that is not a T, null included, is reported as absent instead of throwing.
		/// </summary>
		bool IList.Contains(object? value) => value is T item && Contains(item);

		int IList.IndexOf(object? value) => value is T item ? ListIndexOf(item) : -1;

		void IList.Insert(int index, object? value) => Insert(index, (T)value!);

		/// <summary>
		/// A value that is not a T is ignored with no error.
		/// </summary>
		void IList.Remove(object? value) {
			if (value is T item) ListRemove(item);
		}

		void ICollection.CopyTo(Array array, int index) {
			var count = ListGetCount();
			for (var i = 0; i < count; i++)
				array.SetValue(ListGetItem(i), index + i);
		}

		#endregion
	}
}
