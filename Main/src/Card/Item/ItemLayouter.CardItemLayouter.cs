using System.Windows;
using System.Windows.Controls;
using DataStructure;
using Main.Card.Item.Layouter;
using Main.Card.LayoutManagement;
using UiSupporting;

namespace Main.Card.Item
{
}
