/*
 * Lets a card element take part in tab navigation in either direction.
 */
namespace Main.Card
{
    public interface ITabStopItem
    {
        bool HandleTabInItem { get; }
        bool IsKeyboardFocusWithin { get; }

        void Activate(bool isForward);
    }
}
