using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UtilitiesLib.Collections {
	/// <summary>列と行の位置</summary>
	public struct DataMatrixKey : IEquatable<DataMatrixKey> {
		public int Column { get; }

		public int Row { get; }

		public DataMatrixKey(int column, int row) {
			Column = column;
			Row = row;
		}

		public bool Equals(DataMatrixKey other) => Column == other.Column && Row == other.Row;

		public override bool Equals(object? obj) => obj is DataMatrixKey other && Equals(other);

		/// <summary>
		/// For example, (2, 3) hashes to 794 ^ 3 = 793. Equals still tells apart keys that collide.
		/// </summary>
		public override int GetHashCode() => (Column * 397) ^ Row;

		public override string ToString() => $"({Column}, {Row})";
	}

	/// <summary>
	/// 列数×行数の表に、値のあるセルだけを持つ。値のないセルはdefault。
	/// 列挙は値のあるセルの位置と値の組。
	/// </summary>
	public class DataMatrix<T> : IEnumerable<KeyValuePair<DataMatrixKey, T>> {
		private readonly Dictionary<DataMatrixKey, T> _cells = new Dictionary<DataMatrixKey, T>();

		public int Columns { get; private set; }

		public int Rows { get; private set; }

		public T this[DataMatrixKey key] {
			get => Get(key);
			set => Set(key.Column, key.Row, value);
		}

		public T Get(int column, int row) => Get(new DataMatrixKey(column, row));

		/// <summary>
		/// A position outside the table, negative ones included, reads as default and does not
		/// throw.
		/// </summary>
		public T Get(DataMatrixKey key) => _cells.TryGetValue(key, out var value) ? value : default!;

		/// <summary>値を置く。表の外なら、そこまで列数・行数を広げる</summary>
		public void Set(int column, int row, T value) {
			if (column < 0) throw new ArgumentOutOfRangeException(nameof(column));
			if (row < 0) throw new ArgumentOutOfRangeException(nameof(row));
			_cells[new DataMatrixKey(column, row)] = value;
			// Columns and Rows only grow here; Remove never shrinks them.
			Columns = Math.Max(Columns, column + 1);
			Rows = Math.Max(Rows, row + 1);
		}

		public bool Remove(DataMatrixKey key) => _cells.Remove(key);

		/// <summary>列数・行数を変える。はみ出したセルは捨てる</summary>
		public void SetSize(int columns, int rows) {
			Columns = columns;
			Rows = rows;
			// ToArray takes a snapshot, because removing from the dictionary while its Keys are
			// enumerated throws.
			foreach (var key in _cells.Keys.Where(k => k.Column >= columns || k.Row >= rows).ToArray())
				_cells.Remove(key);
		}

		/// <summary>
		/// Order is the dictionary's, not row or column order, and cells outside the size are never
		/// listed.
		/// </summary>
		public IEnumerator<KeyValuePair<DataMatrixKey, T>> GetEnumerator() => _cells.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
