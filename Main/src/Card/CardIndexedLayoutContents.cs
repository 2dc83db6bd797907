/*
 * Keeps one card's layout contents by layout index and grows the array only when a slot past its
 * end is set. Reads never throw: a missing array or an out-of-range index gives null. Each set
 * also checks the index against CardPropertyLayoutManager.IsIndexWithLayout and, when it passes,
 * records it as LastLayoutIndex.
 */
using Main.LayoutKeeping;
using System;

namespace Main.Card
{
    /// <summary>
    /// CardLayoutContentの配列で、1カード内の複数レイアウトを格納する。
    /// </summary>
    public class CardIndexedLayoutContents
    {
        public CardLayoutContent[] Contents { get; set; }
        /// <summary>
        /// Stays null until a set passes the layout check, and setting other indices later does not
        /// clear it.
        /// </summary>
        public int? LastLayoutIndex { get; set; }

        public static CardIndexedLayoutContents Create(CardLayoutContent content)
        {
            var instance = new CardIndexedLayoutContents();
            // Create puts the content at index 0 without going through SetCardLayoutContent, so
            // LastLayoutIndex stays null.
            instance.Contents = new[] { content };
            return instance;
        }

        public CardLayoutContent GetCardLayoutContent(int layoutIndex)
        {
            return
                Contents == null || layoutIndex < 0 || layoutIndex >= Contents.Length
                ? null
                : Contents[layoutIndex];
        }

        public void SetCardLayoutContent(int layoutIndex, CardLayoutContent content)
        {
            if (Contents == null)
            {
                // The array is sized to just reach the index: index 2 gives length 3, with slots 0
                // and 1 left null.
                Contents = new CardLayoutContent[layoutIndex + 1];
            }
            else if (Contents.Length <= layoutIndex)
            {
                // Growing keeps existing entries in place: length 2 and index 4 give length 5,
                // with slots 0 and 1 copied and slots 2 and 3 null.
                var newContents = new CardLayoutContent[layoutIndex + 1];
                Array.Copy(Contents, newContents, Contents.Length);
                Contents = newContents;
            }
            Contents[layoutIndex] = content;
            if (Card.LayoutManagement.CardPropertyLayoutManager.IsIndexWithLayout(layoutIndex))
            {
                LastLayoutIndex = layoutIndex;
            }
        }
    }
}
