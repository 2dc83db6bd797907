/*
 * A list of card view nodes whose List edits raise no change events by themselves; callers trigger
 * one Reset notification through InvokeCollectionChanged after making changes.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Main.Card.ItemLayout
{
    public class CardViewList : List<CardViewNode>, INotifyCollectionChanged
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public void InvokeCollectionChanged()
        {
            if (CollectionChanged == null)
            {
                return;
            }

            // Reset tells listeners to reread the whole list, since no individual additions or
            // removals are recorded.
            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            CollectionChanged(this, e);
        }
    }
}
