/*
 * Describes one ItemTable cell. A cell either holds an item, or is covered by a spanning item and
 * keeps the offset back to the cell holding it, or is marked disabled. An empty cell is none of
 * these. Both setters also record whether the item can grow in height.
 */
using System.Diagnostics;
using System.Windows;
using UtilitiesLib;

namespace Main.Card.Item.Layouter {
  internal class ItemInfo {
    /// <summary>この列に入る CardItem のインスタンス。</summary>
    public ICardItem Item { get; private set; }

    /// <summary>横幅や縦幅により、他のセルが入っているかどうか。</summary>
    public bool IsConnected { get; private set; }

    /// <summary>もう一つのセルが実際に入っている位置を保存する。</summary>
    public int OffsetColumn { get; private set; }

    /// <summary>もう一つのセルが実際に入っている位置を保存する。</summary>
    public int OffsetRow { get; private set; }

    /// <summary>横に広げるときに使わないようにするセルかどうか</summary>
    public bool IsDisabled { get; private set; }

    /// <summary>縦に広げることができるかどうか</summary>
    public bool IsHeightExpandable { get; private set; }

    /// <summary>CardItem なし、接続なし、Disabled ではない。</summary>
    public bool IsEmpty {
      get { return Item == null && !IsConnected && !IsDisabled; }
    }

    public void SetItem(ICardItem cardItem) {
      Item = cardItem;
      IsHeightExpandable = cardItem.IsHeightExpandable();
    }

    public void SetConnect(ICardItem cardItem, int offsetColumn, int offsetRow) {
      IsConnected = true;
      OffsetColumn = offsetColumn;
      OffsetRow = offsetRow;
      IsHeightExpandable = cardItem.IsHeightExpandable();
    }

    /// <summary>
    /// Only an empty cell becomes disabled; a cell that holds or is covered by an item stays as it
    /// is.
    /// </summary>
    public void SetDisabled() {
      if (IsEmpty) {
        IsDisabled = true;
      }
    }

    [Conditional("DEBUG")]
    private void VerifyEmpty(ICardItem cardItem) {
    }
  }
}
