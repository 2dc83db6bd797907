/*
 * Carries the card window that an event concerns to its handlers.
 */
namespace Main.Card
{
    public class CardEventArgs
    {
        public CardWindow Card { get; }

        public CardEventArgs(CardWindow card)
        {
            Card = card;
        }
    }
}
