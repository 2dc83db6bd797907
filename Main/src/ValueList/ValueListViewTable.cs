/*
 * Holds one view record per value list in a database and raises collection-change notifications
 * when rebuilt. Update keeps existing records by Id and rebuilds the order, and the overridden
 * count, item and enumerator members read the internal list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using DataStructure;
using UtilitiesLib.Collections;

namespace Main.ValueList
{
    internal class ValueListViewTable : AbstractList<ValueListViewRecord>, INotifyCollectionChanged
    {
        private readonly List<ValueListViewRecord> _list = new List<ValueListViewRecord>();

        /// <summary>
        /// The empty default handler lets Invoke run without a null check when nothing has
        /// subscribed.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged = (a, b) => { };

        internal void NotifyCollectionChanged()
        {
            CollectionChanged.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Update(IDatabase db)
        {
            // ToDictionary throws on a duplicate Id, so the list must never hold two records
            // sharing one.
            var prev = _list.ToDictionary(record => record.Id);
            _list.Clear();
            // The new order follows db.ValueListIds, and records for lists no longer returned are
            // dropped.
            foreach (var vlist in db.ValueListIds.Select(db.GetValueList))
            {
                if (!prev.TryGetValue(vlist.Id, out ValueListViewRecord record))
                {
                    record = new ValueListViewRecord(vlist);
                }
                _list.Add(record);
            }
            // A single Reset makes listeners re-read everything, since adds, removals and moves
            // are not reported separately.
            NotifyCollectionChanged();
        }
        protected override int ListGetCount()
        {
            return _list.Count;
        }

        protected override ValueListViewRecord ListGetItem(int index)
        {
            return _list[index];
        }

        protected override IEnumerator<ValueListViewRecord> ListGetEnumerator()
        {
            return _list.GetEnumerator();
        }
    }
}
