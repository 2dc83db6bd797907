/*
 * Keeps an ordered list of aggregate items and creates items only for field and aggregate-type
 * pairs that a calculator supports. Adding or replacing an item raises AggregateItemAdded, while
 * BeginAdd groups several additions into a single event with a null item, raised when its returned
 * object is disposed. RunAggregate recomputes every item against the same table and records, then
 * raises Aggregated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure.Conversion;
using UtilitiesLib;

namespace DataStructure.Aggregate
{
    /// <summary>
    /// 集計の管理
    /// </summary>
    public class AggregateManager
    {
        private readonly List<AggregateItem> _itemList = new List<AggregateItem>();
        /// <summary>
        /// True between BeginAdd and the disposal of its returned object; while set,
        /// AddAggregateItem raises no per-item events.
        /// </summary>
        private bool _isAdding;

        /// <summary>
        /// The order matters: Sum is tried first and Count second, so Number fields default to Sum
        /// and every other type to Count.
        /// </summary>
        private static readonly AggregateType[] DefaultAggregateTypes =
        {
            AggregateType.Sum, AggregateType.Count,
        };

        /// <summary>
        /// 集計項目があるかどうか
        /// </summary>
        public bool HasAggregateItem => _itemList.Any();

        /// <summary>
        /// 集計項目が追加されたときのイベント
        /// </summary>
        public event EventHandler<AggregateItemEventArgs> AggregateItemAdded;

        /// <summary>
        /// 集計が実行されたときのイベント
        /// </summary>
        public event EventHandler Aggregated;

        /// <summary>
        /// 指定のデータ型において、指定の集計ができるか判定する
        /// </summary>
        public static bool CanAggregate(DataType actualDataType, AggregateType aggregateType)
        {
            return AggregateItem.GetCalcType(aggregateType, actualDataType) != null;
        }

        /// <summary>
        /// 複数回の追加を始める。Disposeまでの間、追加のイベントを個別に発生させない。
        /// </summary>
        public IDisposable BeginAdd()
        {
            _isAdding = true;
            // The count at the start lets disposal tell whether anything was added; for example, 3
            // items before and 5 after raise one event.
            var itemCount = _itemList.Count;
            return new Disposer(() =>
            {
                _isAdding = false;
                if (itemCount < _itemList.Count)
                {
                    // A null Item marks the event as a batch rather than a single addition.
                    AggregateItemAdded?.Invoke(this, new AggregateItemEventArgs(null));
                }
            });
        }

        /// <summary>
        /// 集計項目の追加
        /// </summary>
        /// <param name="field">集計するフィールド</param>
        public AggregateItem AddAggregateItem(IField field)
        {
            var defAggType = GetDefaultAggregateType(field.GetActualDataType());
            return AddAggregateItem(field, defAggType);
        }

        /// <summary>
        /// 集計項目の追加
        /// </summary>
        /// <param name="field">集計するフィールド</param>
        /// <param name="aggregateType">集計の種類</param>
        public AggregateItem AddAggregateItem(IField field, AggregateType aggregateType)
        {
            var item = CreateItem(field, aggregateType);
            // Nothing is added and no event is raised when the field's data type cannot take this
            // aggregate type.
            if (item == null) { return null; }
            _itemList.Add(item);
            if (!_isAdding)
            {
                AggregateItemAdded?.Invoke(this, new AggregateItemEventArgs(item));
            }
            return item;
        }

        /// <summary>
        /// 集計項目を指定したものに置き換える
        /// </summary>
        public AggregateItem ReplaceAggregateItem(AggregateItem oldItem, IField field, AggregateType aggregateType)
        {
            var item = CreateItem(field, aggregateType);
            if (item == null) { return null; }
            // The new item takes the old item's position so the order stays the same; if the old
            // item is not in the list, the new one is appended.
            var index = _itemList.IndexOf(oldItem);
            if (index < 0)
            {
                _itemList.Add(item);
            }
            else
            {
                _itemList.RemoveAt(index);
                _itemList.Insert(index, item);
            }
            // This event is raised even during a BeginAdd batch, with IsReplace set.
            AggregateItemAdded?.Invoke(this, new AggregateItemEventArgs(item, isReplace: true));
            return item;
        }

        /// <summary>
        /// デフォルトの集計方法を取得する
        /// </summary>
        private static AggregateType GetDefaultAggregateType(DataType actualDataType)
        {
            // Example: for a DateTime field Sum needs Number and fails, so Count is returned.
            foreach (var aggType in DefaultAggregateTypes)
            {
                if (CanAggregate(actualDataType, aggType))
                {
                    return aggType;
                }
            }
            throw new NotSupportedException("actualDataType=" + actualDataType);
        }

        /// <summary>
        /// 指定のフィールドから集計項目を生成する
        /// </summary>
        private static AggregateItem CreateItem(IField field, AggregateType aggregateType)
        {
            var dataType = field.GetActualDataType();
            if (!CanAggregate(dataType, aggregateType)) { return null; }
            return new AggregateItem(field.Id, aggregateType);
        }

        /// <summary>
        /// 集計項目の削除
        /// </summary>
        public void RemoveAggregateItem(AggregateItem item)
        {
            // No event is raised when an item is removed.
            _itemList.Remove(item);
        }

        /// <summary>
        /// 指定のテーブルを指定の集合で集計処理を行う
        /// </summary>
        public void RunAggregate(ITable table, IList<IRootRecord> recordList)
        {
            // Every item reads the same table and record list; an item whose field is missing is
            // flagged instead of throwing.
            _itemList.ForEach(item => { item.Aggregate(table, recordList); });
            // Raised only after all items are computed, so handlers see every result.
            Aggregated?.Invoke(this, EventArgs.Empty);
        }
    }
}
