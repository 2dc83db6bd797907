/*
 * Adapts a WPF FrameworkElement to the tab-stop item contract: Activate gives the element keyboard
 * focus whatever the direction, and Tab is never handled inside it.
 */
using System.Windows;
using System.Windows.Input;

namespace Main.Card
{
    internal class FrameworkTabStopItem : ITabStopItem
    {


        private readonly FrameworkElement _element;


        public bool HandleTabInItem => false;

        public bool IsKeyboardFocusWithin => _element.IsKeyboardFocusWithin;


        public FrameworkTabStopItem(FrameworkElement element)
        {
            _element = element;
        }

        public void Activate(bool isForward)
        {
            Keyboard.Focus(_element);
        }
    }
}
