using System.Windows.Media;
namespace Main.Card.ItemLayout.Properties
{
  /// <summary>
  /// Lets the pane set the background of each property part.
  /// </summary>
  public interface IPropertyPartBase
  {
    Brush Background { get; set; }
  }
}
