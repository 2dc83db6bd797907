/*
 * Holds a grid of ItemInfo cells as a list of rows, each row a list of cells. Both levels are
 * FlexibleLists given factories for new rows and new cells. Complete brings all rows to the widest
 * row's length. The lookups return null for positions outside the table instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UtilitiesLib;
using UtilitiesLib.Collections;

namespace Main.Card.Item.Layouter {
  /// <summary>
  /// 行と列のリスト
  /// </summary>
  internal class ItemTable : IEnumerable<FlexibleList<ItemInfo>> {
    private readonly FlexibleList<FlexibleList<ItemInfo>> _row;

    public int Count {
      get { return _row.Count; }
      set { _row.SetCount(value, true); }
    }

    public ItemTable() {
      ItemInfo ItemFunc() {
        return new ItemInfo();
      }
      FlexibleList<ItemInfo> RowFunc() {
        return new FlexibleList<ItemInfo>(ItemFunc);
      }
      _row = new FlexibleList<FlexibleList<ItemInfo>>(RowFunc);
    }

    public FlexibleList<ItemInfo> this[int index] {
      get { return _row[index]; }
    }

    public IEnumerator<FlexibleList<ItemInfo>> GetEnumerator() {
      return _row.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }

    /// <summary>
    /// CardItem がセットされている位置ごとに action を呼び出す。
    /// </summary>
    public void TraverseCardItem(Action<ICardItem, int, int> action) {
      // Visits rows top to bottom and cells left to right; covered or empty cells are skipped.
      for (int row = 0; row < _row.Count; row++) {
        FlexibleList<ItemInfo> infoList = _row[row];
        for (int column = 0; column < infoList.Count; column++) {
          ItemInfo info = infoList[column];
          if (info.Item != null) {
            action(info.Item, row, column);
          }
        }
      }
    }

    /// <summary>
    /// 列数を揃える。
    /// </summary>
    public void Complete() {
      // Rows of 2 and 3 cells are both set to 3 cells.
      int columnCount = GetMaxColumnCount();

      foreach (FlexibleList<ItemInfo> infos in _row) {
        infos.SetCount(columnCount, false);
      }

      if (columnCount == 0) {
        ItemInfo info = this[0][0];
      }
    }

    public int GetMaxColumnCount() {
      if (_row.Count == 0) {
        return 0;
      }
      return _row.Max(r => r.Count);
    }

    public ItemInfo GetInfo(Location location) {
      return GetInfo(location.Row, location.Column);
    }

    /// <summary>指定位置の Info が無ければ null</summary>
    public ItemInfo GetInfo(int row, int column) {
      if (row < 0 || row >= Count) {
        return null;
      }

      FlexibleList<ItemInfo> infoList = this[row];

      if (column < 0 || column >= infoList.Count) {
        return null;
      }

      return infoList[column];
    }

    /// <summary>指定位置の CardItem が無ければ null</summary>
    public ICardItem GetCardItem(int row, int column, bool includeSpan) {
      // With includeSpan, a covered cell resolves to the item in its owning cell by subtracting
      // its offsets. For example, a cell at (2,3) with offsets (1,1) returns the item at (1,2).
      ItemInfo itemInfo = GetInfo(row, column);
      if (itemInfo == null) {
        return null;
      }

      if (includeSpan && itemInfo.IsConnected) {
        return this[row - itemInfo.OffsetRow][column - itemInfo.OffsetColumn].Item;
      }

      return itemInfo.Item;
    }

    [System.Diagnostics.Conditional("DEBUG")]
    public void Verify(int logicalColumnCount) {
    }
  }
}
