/*
 * Exception for a problem in a card property layout content. Its Target holds the table id and
 * layout index, so a handler can tell which layout failed.
 */
using System;

namespace Main.Card.LayoutManagement
{
    class CardPropertyLayoutContentException : Exception
    {
        public CardPropertyLayoutContentTarget Target { get; }
        public CardPropertyLayoutContentException(string msg, CardPropertyLayoutContentTarget target) : base(msg)
        {
            Target = target;
        }
    }

    class CardPropertyLayoutContentTarget
    {
        public DataStructure.TableId TableId { get; }
        public int LayoutIndex { get; }

        public CardPropertyLayoutContentTarget(DataStructure.TableId tableId, int layoutIndex)
        {
            TableId = tableId;
            LayoutIndex = layoutIndex;
        }
    }
}
