/*
 * Holds a separator item's text and whether its line is visible; both settable.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CommonData;
using Main.Card.ItemLayout.Properties;

namespace Main.Card.Item
{
    public interface ISeparatorProperty
    {
        string SeparatorText { get; set; }
        bool IsSeparatorLineVisible { get; set; }
    }
}
