/*
 * Carries the card items to lay out, along with the logical column count and ItemTable computed
 * for them. Create returns null for a null list instead of building an instance.
 */
using System.Collections.Generic;

namespace Main.Card.Item.Layouter {
  internal class ItemLayoutData {
    public IList<ICardItem> CardItemList { get; }

    public int LogicalColumnCount { get; set; }

    public ItemTable ItemTable { get; set; }

    /// <summary>
    /// create 関数を使用してください。
    /// </summary>
    private ItemLayoutData(IList<ICardItem> cardItemList) {
      CardItemList = cardItemList;
    }

    public static ItemLayoutData Create(IList<ICardItem> cardItemList) {
      if (cardItemList == null) {
        return null;
      }

      return new ItemLayoutData(cardItemList);
    }
  }
}
