using System.Windows;
using System.Windows.Controls;
using Main.Card.ItemLayout;
using Main.Card.ItemLayout.Modes;

namespace Main.Card.Item
{
}
