using System.Collections.Generic;

namespace UtilitiesLib {
	/// <summary>コレクションに対する拡張メソッド</summary>
	public static class CollectionExtensions {
		public static void AddRange<T>(this HashSet<T> set, IEnumerable<T> items) {
			foreach (var item in items)
				set.Add(item);
		}

		/// <summary>指定位置に設定する。位置がCount以上ならdefaultで埋めて伸ばす</summary>
		public static void Set<T>(this List<T> list, int index, T value) {
			while (list.Count <= index)
				list.Add(default!);
			list[index] = value;
		}
	}
}
