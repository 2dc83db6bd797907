/*
 * Caches a combo-box item list for each table field, built from the field's value list, and keeps
 * those lists current when the database reports changes. Two indexes share the same ItemList
 * objects: one by table and field, used by GetItemList, and one by value list id, used to find
 * lists to rebuild. UpdateUi is registered with UiGlobal at construction and compares the last
 * seen age with the database ages. Deleted value lists detach their lists, changed ones queue a
 * rebuild, and schema changes rebind each list to its table's current field. Access takes the
 * database access lock first, then _lock.
 */
using DataStructure;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using Infragistics.Windows.Editors;
using UtilitiesLib;

namespace UiSupporting.ValueList
{
    public class ValueListItemsManager {
        private readonly UiGlobal _uiGlobal;
        public UiGlobal UiGlobal => _uiGlobal;
        public IDatabase Db => _uiGlobal.Db;

        /// <summary>
        /// Guards both dictionaries, always taken inside Db.BeginAccessLock.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Dictionary<TableId, Dictionary<FieldId, ItemList>> _itemListsDic =
            new Dictionary<TableId, Dictionary<FieldId, ItemList>>();
        /// <summary>
        /// Reverse index listing every cached list built from each value list, so a value list
        /// whose age changed can find the lists to rebuild.
        /// </summary>
        private readonly Dictionary<ValueListId, HashSet<ItemList>> _valueListItemsDic =
            new Dictionary<ValueListId, HashSet<ItemList>>();

        public ValueListItemsManager(UiGlobal uiGlobal) {
            _uiGlobal = uiGlobal;
            _uiGlobal.RegisterDataChanged(UpdateUi);
        }

        /// <summary>
        /// lastAge is the age seen at the previous update, so anything with a greater age has
        /// changed since. Lists are gathered into a set so that each is rebuilt at most once.
        /// </summary>
        private void UpdateUi(long lastAge) {
            using (Db.BeginAccessLock())
            lock (_lock) {
                HashSet<ItemList> updateItems = new HashSet<ItemList>();

                if (lastAge < Db.GetAllValueListAge()) {
                    // ToArray snapshots the entries because the loop removes keys from the
                    // dictionary it walks.
                    foreach (KeyValuePair<ValueListId, HashSet<ItemList>> pair in _valueListItemsDic.ToArray()) {
                        ValueListId id = pair.Key;
                        HashSet<ItemList> itemLists = pair.Value;
                        IValueList valueList = Db.GetValueList(id);
                        if (valueList.IsDeleted) {
                            foreach (ItemList item in itemLists) {
                                // This must run before UpdateField(null), because it finds the
                                // list's entry through the list's current Field, which that call
                                // clears.
                                RemoveFromItemListsDic(item);
                                item.UpdateField(null);
                            }
                            _valueListItemsDic.Remove(id);
                        } else if (lastAge < valueList.Age) {
                            updateItems.AddRange(itemLists);
                        }
                    }
                }

                // For a deleted table, or one whose schema changed, each cached list is rebound to
                // the table's current field, which may now have a different value list or none.
                if (lastAge < Db.GetAllSchemaAge()) {
                    foreach (KeyValuePair<TableId, Dictionary<FieldId, ItemList>> pair in _itemListsDic.ToArray()) {
                        TableId id = pair.Key;
                        Dictionary<FieldId, ItemList> dic = pair.Value;
                        ITable table = Db.GetTable(id);
                        if (table.IsDeleted || lastAge < table.GetSchemaAge()) {
                            foreach (KeyValuePair<FieldId, ItemList> itemListPair in dic.ToArray()) {
                                FieldId fieldId = itemListPair.Key;
                                ItemList itemList = itemListPair.Value;
                                IField field = table.GetField(fieldId);
                                ValueListId oldValueListId = itemList.ValueListId;
                                itemList.UpdateField(field);
                                ValueListId newValueListId = itemList.ValueListId;
                                // A list whose field is gone or has no value list leaves the field
                                // index, and ValueListUpdated below takes it out of the reverse
                                // index as well.
                                if (field == null || newValueListId.IsEmpty) {
                                    dic.Remove(fieldId);
                                }
                                ValueListUpdated(oldValueListId, newValueListId, itemList);
                                // UpdateField has already rebuilt this list, so it is removed from
                                // the rebuilds queued by the value-list pass.
                                updateItems.Remove(itemList);
                            }
                            if (table.IsDeleted) {
                                _itemListsDic.Remove(id);
                            }
                        }
                    }
                }

                // Only lists whose value list changed but whose binding was not refreshed above
                // are still in the set here.
                foreach (ItemList itemList in updateItems) {
                    itemList.UpdateItems();
                }
            }
        }

        /// <summary>
        /// Returns null when the field has no value list. Otherwise it returns the field's cached
        /// list, creating and indexing it on first request. Callers hold the live object, which
        /// UpdateUi later refills in place.
        /// </summary>
        public IList<ComboBoxDataItem> GetItemList(IField field) {
            using (Db.BeginAccessLock())
            lock (_lock) {
                IValueList valueList = field.GetValueList();
                if (valueList == null) return null;
                ItemList itemList = FindItemList(field);
                if (itemList == null) {
                    itemList = new ItemList(field, valueList);
                    AddItemList(field, itemList);
                }
                return itemList;
            }
        }

        private void RemoveFromItemListsDic(ItemList itemList) {
            IField field = itemList.Field;
            if (field == null) return;
            ITable table = field.GetTable();
            if (!_itemListsDic.TryGetValue(table.Id, out Dictionary<FieldId, ItemList>? dic)) return;
            dic.Remove(field.Id);
        }

        private ItemList? FindItemList(IField field) {
            ITable table = field.GetTable();
            if (!_itemListsDic.TryGetValue(table.Id, out Dictionary<FieldId, ItemList>? dic)) return null;
            if (!dic.TryGetValue(field.Id, out ItemList? itemList)) return null;
            return itemList;
        }

        private void AddItemList(IField field, ItemList list) {
            ITable table = field.GetTable();
            if (!_itemListsDic.TryGetValue(table.Id, out Dictionary<FieldId, ItemList>? dic)) {
                dic = new Dictionary<FieldId, ItemList>();
                _itemListsDic[table.Id] = dic;
            }
            dic[field.Id] = list;
            ValueListId valueListId = list.ValueListId;
            AddItemListForValueListDic(list, valueListId);
        }

        private void AddItemListForValueListDic(ItemList list, ValueListId valueListId) {
            if (!_valueListItemsDic.TryGetValue(valueListId, out HashSet<ItemList>? set)) {
                set = new HashSet<ItemList>();
                _valueListItemsDic[valueListId] = set;
            }
            set.Add(list);
        }

        /// <summary>
        /// Moves a list from its old value-list bucket to its new one and drops the old bucket once
        /// it is empty. An empty new id leaves the list out of the reverse index.
        /// </summary>
        private void ValueListUpdated(ValueListId oldValueListId, ValueListId newValueListId, ItemList itemList) {
            if (oldValueListId == newValueListId) return;
            if (_valueListItemsDic.TryGetValue(oldValueListId, out HashSet<ItemList>? set)) {
                set.Remove(itemList);
                if (set.Count == 0) {
                    _valueListItemsDic.Remove(oldValueListId);
                }
            }
            if (newValueListId.IsEmpty) return;
            AddItemListForValueListDic(itemList, newValueListId);
        }

        [Conditional("DEBUG")]
        internal void VerifyItems() {
            _itemListsDic.Values.Sum(dic => dic.Count);
            _valueListItemsDic.Values.Sum(set => set.Count);
        }

        /// <summary>
        /// Pairs each raw value with its display text. Short text uses the database formatter for
        /// the field's data format, and numbers use the field's number formatter. Either falls back
        /// to plain ToString or the string itself when there is no field or no formatter. Any other
        /// data type throws.
        /// </summary>
        public static ComboBoxDataItem[] CreateDataItems(IValueList valueList, IField? field) {
            switch (valueList.Data.DataType) {
                case DataType.ShortText: {
                    Func<string, string> getShortTextFunc = (field == null ? null : valueList.Db.GetDisplayShortTextFunc(field.DataFormat)) ?? (str => str);
                    return valueList.Data.StringValues.Cast<string>().Select(str =>
                        new ComboBoxDataItem(str, getShortTextFunc.Invoke(str))
                    ).ToArray();
                }
                case DataType.Number: {
                    Func<double, string> getNumberFunc = field?.GetDisplayNumberFunc() ?? (d => d.ToString());
                    return valueList.Data.DoubleValues.Cast<double>().Select(d =>
                        new ComboBoxDataItem(d, getNumberFunc.Invoke(d))
                    ).ToArray();
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }


        /// <summary>
        /// Because it is a plain List, the only change it reports is a Reset event after each full
        /// rebuild.
        /// </summary>
        private class ItemList : List<ComboBoxDataItem>, INotifyCollectionChanged {
            private IField? _field;
            private IValueList? _valueList;
            public IField? Field => _field;
            /// <summary>
            /// The manager treats an empty id as "no value list bound".
            /// </summary>
            public ValueListId ValueListId => _valueList?.Id ?? ValueListId.Empty;
            public event NotifyCollectionChangedEventHandler? CollectionChanged;

            public ItemList(IField field, IValueList valueList) {
                _field = field;
                _valueList = valueList;
                UpdateItems();
            }

            private void NotifyCollectionChanged() {
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
            public void UpdateField(IField? field) {
                _field = field;
                _valueList = field?.GetValueList();
                UpdateItems();
            }
            public void UpdateItems() {
                UpdateItemsInternal();
                NotifyCollectionChanged();
            }
            private void UpdateItemsInternal() {
                Clear();
                // The list stays empty when it is unbound, when the value list is deleted, or when
                // the field's data type no longer matches the value list's, for example a field
                // changed to ShortText while still pointing at a Number value list.
                if (_field == null || _valueList == null || _valueList.IsDeleted) return;
                if (_field.DataType != _valueList.Data.DataType) return;
                ComboBoxDataItem[] items = CreateDataItems(_valueList, _field);
                AddRange(items);
            }
        }
    }
}
