using System.Windows;
using System.Windows.Controls;
using Main.Card.ItemLayout;
using Main.Card.ItemLayout.Modes;
using UiSupporting;

namespace Main.Card.Item
{
}
