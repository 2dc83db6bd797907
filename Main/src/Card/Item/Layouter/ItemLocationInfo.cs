/*
 * Records a card element, its editor element and bounds; CardItem is null for non-item elements.
 */
using System.Windows;

namespace Main.Card.Item.Layouter {
  internal class ItemLocationInfo {
    public ICardElement CardElement { get; set; }

    public ICardItem CardItem {
      get { return CardElement as ICardItem; }
    }

    public FrameworkElement EditorElement { get; set; }

    public Rect Rect { get; set; }
  }
}
