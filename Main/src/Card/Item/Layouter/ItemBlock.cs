/*
 * Splits card items into blocks that share one logical row. GetList starts a new block for each
 * item, unless the item is marked Join and still fits beside the previous block's items by minimum
 * column span. Update then places a block's items left to right in an ItemTable. Columns not taken
 * by explicit spans are shared among the items whose setting span is negative.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using UtilitiesLib;

namespace Main.Card.Item.Layouter {
  internal class ItemBlock {
    private readonly int _logicalColumnCount;

    /// <summary>
    /// A block always holds at least its constructor's item, so First and Last are safe to call.
    /// </summary>
    public bool IsLeft {
      get { return _itemList.First().LayoutProperty.PlacementCondition == ItemPlacementCondition.Left; }
    }
    public bool IsRight {
      get { return _itemList.Last().LayoutProperty.PlacementCondition == ItemPlacementCondition.Right; }
    }

    /// <summary>
    /// With 4 logical columns, items with spans 2, Join 1, Join 2 give blocks [2, 1] and [2],
    /// because 2+1+2 = 5 exceeds 4. A Join item that comes first in the sequence still starts its
    /// own block.
    /// </summary>
    public static IList<ItemBlock> GetList(IEnumerable<ICardItem> cardItems, int logicalColumnCount) {
      var list = new List<ItemBlock>();
      foreach (ICardItem cardItem in cardItems) {
        if (cardItem.LayoutProperty.PlacementCondition == ItemPlacementCondition.Join) {
          if (list.Count > 0) {
            ItemBlock block = list.Last();
            if (block.GetTotalColumnSpan(cardItem) <= logicalColumnCount) {
              block.Add(cardItem);
              continue;
            }
          }
        }

        list.Add(new ItemBlock(cardItem, logicalColumnCount));
      }

      return list;
    }

    private readonly List<ICardItem> _itemList = new List<ICardItem>();

    private ItemBlock([NotNull]ICardItem cardItem, int logicalColumnCount) {
      _logicalColumnCount = logicalColumnCount;
      Add(cardItem);
    }

    private void Add(ICardItem cardItem) {
      _itemList.Add(cardItem);
    }

    private int GetTotalColumnSpan(ICardItem cardItem) {
      return _itemList.Sum(GetColumnSpanMin) + GetColumnSpanMin(cardItem);
    }

    /// <summary>
    /// A negative setting span counts as one column when testing whether an item fits.
    /// </summary>
    private static int GetColumnSpanMin([NotNull]ICardItem cardItem) {
      int columnSpan = cardItem.SettingColumnSpan();
      if (columnSpan >= 0) {
        return columnSpan;
      }

      return 1;
    }

    /// <summary>
    /// Any negative span makes the block take the full width. Otherwise the spans are summed and
    /// capped at the column count.
    /// </summary>
    public int GetLogicalColumnSpan() {
      int sum = 0;
      foreach (ICardItem cardItem in _itemList) {
        int logicalColumnSpan = cardItem.SettingColumnSpan();
        if (logicalColumnSpan < 0) {
          return _logicalColumnCount;
        }

        sum += logicalColumnSpan;
      }

      if (sum > _logicalColumnCount) {
        return _logicalColumnCount;
      }
      return sum;
    }

    public int GetLogicalRowSpan() {
      return _itemList.Max(i => i.SettingRowSpan());
    }

    /// <summary>
    /// 横幅いっぱいに広げる指定を含んでいるアイテムは
    /// 最も多くの横幅を使うため
    /// レイアウト後に ItemProperty の LogicalLocation を更新する必要がある。
    /// </summary>
    public void Update(ItemTable itemTable, int logicalColumn, int logicalRow, int logicalColCount, int logicalRowCount) {
      // fixedItemCount counts the items with a negative span. fixedColDefinitionCount is the
      // number of columns left after explicit spans. Earlier stretching items take the rounded-up
      // share. For example, with 5 columns and spans 1, -1, -1, 4 columns remain: the first
      // stretching item gets ceil(4/2)=2 and the second gets ceil(2/1)=2.
      int fixedItemCount = _itemList.Count(i => i.SettingColumnSpan() < 0);
      int fixedColDefinitionCount = logicalColCount - _itemList.Sum(GetFixedColumnSpan);

      int currentLogicalColumn = logicalColumn;
      foreach (ICardItem cardItem in _itemList) {
        int logicalColumnSpan;

        if (cardItem.SettingColumnSpan() < 0) {
          logicalColumnSpan = (int)Math.Ceiling(fixedColDefinitionCount / (double)fixedItemCount);
          fixedColDefinitionCount -= logicalColumnSpan;
          fixedItemCount--;
        } else {
          logicalColumnSpan = CardItemLayouter.GetLogicalColumnSpan(cardItem, logicalColCount, 0);
        }

        int physicalRowSpan = CardItemLayouter.GetLogicalRowSpan(cardItem);
        CardItemLayouter.SetCardItem(itemTable, currentLogicalColumn, logicalRow, cardItem);
        CardItemLayouter.SetConnect(itemTable, currentLogicalColumn, logicalRow, logicalColumnSpan, physicalRowSpan, cardItem);
        cardItem.LayoutProperty.LogicalLocation = new Location(currentLogicalColumn, logicalRow);

        currentLogicalColumn += logicalColumnSpan;
        // logicalColCount shrinks to the columns still free to the right, and that is the count
        // later items pass to GetLogicalColumnSpan.
        logicalColCount -= logicalColumnSpan;
      }
    }

    private static int GetFixedColumnSpan(ICardItem cardItem) {
      int columnSpan = cardItem.SettingColumnSpan();
      if (columnSpan >= 0) {
        return columnSpan;
      }
      return 0;
    }
  }
}
