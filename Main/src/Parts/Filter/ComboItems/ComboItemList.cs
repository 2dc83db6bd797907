/*
 * Builds a combo item list from the distinct values found in one field of a table, sorted,
 * followed by one item for the empty value. Rebuilding is lazy: Update only marks the list as
 * stale, and Refresh does the work once per stale mark, under the database access lock. Items the
 * caller already has selected are reused rather than recreated, and selected values that no longer
 * occur in the data stay at the end. Every rebuild raises a Reset collection change. Subclasses
 * supply the empty value, the field check and the lookup keyed by value.
 */
namespace Main.Parts.Filter.ComboItems
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using DataStructure;
    using DataStructure.Util;

    public abstract class ComboItemList<TComboItem, TValue> : List<TComboItem>, IComboItemList
        where TComboItem : IComboItem<TValue>, new()
    {
        private readonly ITable _table;
        private readonly FieldId _fieldId;
        /// <summary>
        /// True when the items must be rebuilt on the next Refresh; it starts true so the first
        /// Refresh always builds.
        /// </summary>
        private bool _shouldRefresh;

        private IDatabase Db => this._table.Db;

        public event NotifyCollectionChangedEventHandler? CollectionChanged;

        protected ComboItemList(ITable table, FieldId fieldId)
        {
            this._table = table;
            this._fieldId = fieldId;
            this._shouldRefresh = true;
        }

        /// <summary>
        /// With forced false, only the stale flag is set, and the rebuild waits for a later
        /// Refresh.
        /// </summary>
        public void Update(bool forced, ICollection<object?> selectedItems)
        {
            this._shouldRefresh = true;

            if (forced)
                this.Refresh(selectedItems);
        }

        public void Refresh(ICollection<object?> selectedItems)
        {
            if (!this._shouldRefresh)
                return;

            // The flag is cleared before the field check, so a missing or rejected field leaves
            // the list as it was and no event is raised. Later Refresh calls then do nothing until
            // Update is called again.
            this._shouldRefresh = false;

            using (this.Db.BeginAccessLock())
            {
                var field = this._table.GetField(this._fieldId);
                if (field == null || !this.CheckField(field))
                    return;

                // A set, so a value that appears in many rows or cells is listed once.
                var valueSet = new HashSet<TValue>();

                var traverseAction = DataUtility.CreateCellValueAction<object?>(field.IsMultiValue, value => valueSet.Add((TValue)value!));
                TraverseAllValues(this._table, field, traverseAction);

                var valueList = valueSet.ToArray();
                // Sorts with the default comparer of TValue; cell values 3, 1, 3 become [1, 3].
                Array.Sort(valueList);

                // Selected items keyed by value, so their existing instances can be handed back
                // for matching values.
                var selectedDic = this.GetNullableDictionary(selectedItems.Cast<TComboItem>());

                this.Clear();
                this.AddRange(valueList
                    .Select(value => GetAndRemoveInstance(value, selectedDic)));

                // Order is the sorted values, then the empty item, then the selected items left in
                // the lookup. With selected values {2, 5} and data values [1, 2], the list is 1, 2
                // (reused), empty, 5.
                this.Add(GetAndRemoveInstance(this.EmptyValue, selectedDic));
                this.AddRange(selectedDic.Values);
            }

            // Raised after the lock is released.
            this.NotifyCollectionChanged();
        }

        protected abstract TValue EmptyValue { get; }
        protected abstract bool CheckField(IField field);
        protected abstract IDictionary<TValue?, TComboItem> GetNullableDictionary(IEnumerable<TComboItem> items);

        private static void TraverseAllValues(ITable table, IField field, Action<object?> action)
        {
            var dataIterator = new RecordCellTraverser(field);
			foreach (var row in table)
			{
				dataIterator.TraverseCell(row, action);
			}
        }

        /// <summary>
        /// Removing a matched entry keeps that selected item from being appended again as a
        /// leftover. A value with no selected match gets a new item.
        /// </summary>
        private static TComboItem GetAndRemoveInstance(TValue value, IDictionary<TValue?, TComboItem> dic)
        {
            if (dic.TryGetValue(value, out var instance))
            {
                dic.Remove(value);
                return instance;
            }

            var item = new TComboItem { Value = value };
            return item;
        }

        private void NotifyCollectionChanged()
        {
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
