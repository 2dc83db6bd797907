/*
 * Pairs a WPF Line shape with the orientation it runs in.
 */
using System.Windows;
using System.Windows.Controls;
using Main.Card.ItemLayout;
using Main.Card.ItemLayout.Modes;
using UiSupporting;

namespace Main.Card.Item.Layouter
{
    internal interface IPartitionLine
    {
        System.Windows.Shapes.Line Line { get; }

        Orientation Orientation { get; }
    }
}
