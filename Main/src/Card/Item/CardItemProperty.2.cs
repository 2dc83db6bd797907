using System.Windows;
using CommonData;
using Main.Card.ItemLayout;
using UiSupporting;

namespace Main.Card.Item
{
}
