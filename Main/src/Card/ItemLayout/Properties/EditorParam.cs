/*
 * Wraps an optional card item and exposes its editor control, which assumes an item was supplied.
 */
using System.Windows.Controls;

using Main.Card.Item;
#nullable enable

namespace Main.Card.ItemLayout.Properties
{
  public class EditorParam
  {
    internal CardItem? CardItem { get; }
    internal Control? EditorElement => CardItem!.EditorElement;

    internal EditorParam(CardItem? cardItem)
    {
      CardItem = cardItem;
    }
  }
}
