using System.Windows;
using System.Windows.Controls;
using Main.Card.ItemLayout;
using Main.Card.ItemLayout.Modes;
using UiSupporting.Parts;

namespace Main.Card.Item
{
}
