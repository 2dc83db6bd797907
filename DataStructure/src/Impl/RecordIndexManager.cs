/*
 * Keeps value-to-record-id indexes for one table's fields. UpdateIndex picks the fields that need
 * an index: those requested through the database's common settings, plus fields that auto links in
 * this or other tables match on. It builds a band-tree traverser over the indexable non-unique
 * ones and, when that set has changed, refills the dictionaries by replaying every record. It then
 * raises a notification. Updaters from CreateUpdater, which LinkManager can join with its own,
 * keep the dictionaries current through UpdateValueRecordDic. GetRecordIds answers from the unique
 * dictionary when the field has one, and otherwise from the index.
 */
using DataStructure.Impl.RecordAccess;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UtilitiesLib;

namespace DataStructure.Impl
{
    internal class RecordIndexManager
    {
        //インスタンスは IImplTable にキャッシュされる

        private readonly IImplTable _table;
        public ITable Table { get { return _table; } }

        private readonly IImplDatabase _db;

        private class TraverserParam : IMultistageRecordTraverserParam
        {
            /// <summary>
            /// Position in AllParamList, assigned from its count as parameters are created.
            /// </summary>
            public int Index { get; }
            public FieldId FieldId { get; }
            public bool IsMultiValue { get; }

            public TraverserParam(int index, IField field)
            {
                Index = index;
                FieldId = field.Id;
                IsMultiValue = field.IsMultiValue;
            }
        }

        private MultistageRecordTraverser<TraverserParam> _multistageTraverser;

        /// <summary>
        /// Only ShortText, Number and DateTime can be indexed; a type not listed throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static bool CanMakeIndex(DataType dataType)
        {
            switch (dataType)
            {
                case DataType.ShortText:
                case DataType.Number:
                case DataType.DateTime:
                    return true;
                case DataType.LongText:
                case DataType.TableLink:
                case DataType.AutoLink:
                case DataType.Calculation:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException(nameof(dataType));
            }
        }

        /// <summary>
        /// インデックス
        /// 一意制約のないインデックス
        /// </summary>
        private readonly Dictionary<FieldId, ValueRecordDictionary> _valueRecordDic = new Dictionary<FieldId, ValueRecordDictionary>();

        public RecordIndexManager(IImplTable table)
        {
            _table = table;
            _db = table.Db.GetImplDatabase();
        }

        internal void ClearIndex()
        {
            _valueRecordDic.Clear();
            // With the traverser reset, the next UpdateIndex rebuilds unless its new parameter
            // list is empty.
            _multistageTraverser = null;
        }

        internal void UpdateIndex()
        {
            // A deleted table keeps no index at all.
            if (_table.IsDeleted)
            {
                ClearIndex();
                return;
            }

            HashSet<FieldId> dicNeededFieldIdSet = _db.Common.GetRecordIndexFieldIdSet(_table.Id);
            var newTraverser = CreateMultistageTraverser(_db, _table, dicNeededFieldIdSet);
            // Only the FieldId order is compared, so the same fields in the same order keep the
            // existing dictionaries; [A,B] against [B,A] forces a rebuild.
            if (EqualsParam(newTraverser.AllParamList, _multistageTraverser?.AllParamList))
            {
                return; //前と同じものでよい
            }

            ClearIndex();
            _multistageTraverser = newTraverser;
            foreach (TraverserParam param in _multistageTraverser.AllParamList)
            {
                // Every dictionary exists before the replay, so UpdateValueRecordDic finds it and
                // does not skip the field.
                _valueRecordDic[param.FieldId] = new ValueRecordDictionary();
            }
            IMultistageRecordUpdater updater = CreateUpdater();
            if (updater != null)
            {
                // Replays every existing record through the updater so the new dictionaries
                // reflect the current data.
                foreach (IRootRecord rec in _table)
                {
                    updater.Set(rec);
                    updater.Apply(rec);
                }
            }

            // Reached only after a real rebuild; the early returns above skip the notification.
            _db.Common.InvokeRecordIndexUpdated(this);
        }

        private static bool EqualsParam(List<TraverserParam> paramList1, List<TraverserParam> paramList2)
        {
            // A null list counts as 0, so null and empty compare equal.
            int cnt1 = paramList1?.Count ?? 0;
            int cnt2 = paramList2?.Count ?? 0;
            if (cnt1 != cnt2)
            {
                return false;
            }
            if (cnt1 == 0)
            {
                return true; //nullかカウント0同士
            }
            for (int i = 0; i < cnt1; i++)
            {
                FieldId f1 = paramList1[i].FieldId;
                FieldId f2 = paramList2[i].FieldId;
                if (f1 != f2)
                {
                    return false;
                }
            }
            return true;
        }

        private static MultistageRecordTraverser<TraverserParam> CreateMultistageTraverser(IDatabase db, IImplTable selfTable, HashSet<FieldId> dicNeededFieldIdSet)
        {
            // Copied so the set from the common settings is not modified.
            var effectiveFieldIds = new HashSet<FieldId>(dicNeededFieldIdSet);
            // Scans every table in the database, this one included, for auto links that need this
            // table's fields indexed.
            foreach (ITable tb in db.GetTables())
            {
                GetAutoLinkTargetFieldIdSet(tb.GetRootBand(), effectiveFieldIds, selfTable);
            }

            var multistageTraverser = new MultistageRecordTraverser<TraverserParam>();
            multistageTraverser.Traverser = CreateTraverser(selfTable.GetRootBand(), effectiveFieldIds, multistageTraverser.AllParamList);
            return multistageTraverser;
        }

        /// <summary>
        /// In this table, an AutoLink field adds its source field from the same band, and also adds
        /// its target field when it links back to this table. In other tables, an AutoLink field or
        /// an auto-input link that points at this table adds the target field.
        /// </summary>
        private static void GetAutoLinkTargetFieldIdSet(IBand band, HashSet<FieldId> fieldIdSet, IImplTable selfTable)
        {
            foreach (FieldId fieldId in band.FieldIds)
            {
                IField field = band.GetField(fieldId);
                if (field == null)
                {
                    continue;
                }
                if (!field.IsLink())
                {
                    continue;
                }
                if (band.GetTable() == selfTable)
                {
                    if (field.DataType == DataType.AutoLink)
                    {
                        // The source field may be missing; AddTargetField ignores null.
                        AddTargetField(band.GetField(field.LinkInfo.SourceFieldId), fieldIdSet);
                        if (field.LinkInfo.LinkTableId == selfTable.Id)
                        {
                            AddTargetField(selfTable.GetField(field.LinkInfo.LinkFieldId), fieldIdSet);
                        }
                    }
                }
                else
                {
                    if (field.DataType != DataType.AutoLink)
                    {
                        // A non-AutoLink link in another table counts only when it is auto-input.
                        if (!field.LinkInfo.IsAutoInput)
                        {
                            continue;
                        }
                    }
                    if (selfTable.Id == field.LinkInfo.LinkTableId)
                    {
                        AddTargetField(selfTable.GetField(field.LinkInfo.LinkFieldId), fieldIdSet);
                    }
                }
            }
            foreach (IBand childBand in band.GetChildren())
            {
                GetAutoLinkTargetFieldIdSet(childBand, fieldIdSet, selfTable);
            }
        }

        private static void AddTargetField(IField field, HashSet<FieldId> fieldIdSet)
        {
            // Only existing fields with a non-empty id and an indexable type are added.
            if (field == null || field.Id.IsEmpty)
            {
                return;
            }
            if (!CanMakeIndex(field.DataType))
            {
                return;
            }
            fieldIdSet.Add(field.Id);
        }

        private static RecordTraverser<TraverserParam> CreateTraverser(IBand band, HashSet<FieldId> fieldIdSet, List<TraverserParam> allParamList)
        {
            var list = new List<TraverserParam>();
            foreach (FieldId fieldId in band.FieldIds)
            {
                IField field = band.GetField(fieldId);
                // A field is indexed only when its type allows it, it is requested, and it is not
                // unique.
                if (!field.CanMakeIndex())
                {
                    continue;
                }
                if (!fieldIdSet.Contains(fieldId))
                {
                    continue;
                }
                if (field.IsUniq)
                {
                    continue; //UniqManagerの方でやるので省く
                }

                var param = new TraverserParam(allParamList.Count, field);
                allParamList.Add(param);
                list.Add(param);
            }
            List<RecordTraverser<TraverserParam>> childTraversers = band.GetChildren().Select(childBand =>
                CreateTraverser(childBand, fieldIdSet, allParamList)).Where(childTraverser => childTraverser != null).ToList();
            if (list.Count > 0 || childTraversers.Count > 0)
            {
                return new RecordTraverser<TraverserParam>(band.Id, list, childTraversers.ToArray());
            }
            else
            {
                return null;
            }
        }

        internal IMultistageRecordUpdater CreateUpdater()
        {
            // Null when UpdateIndex has not built a traverser or the table has been cleared.
            return _multistageTraverser?.CreateUpdater(UpdateValueRecordDic);
        }

        private void UpdateValueRecordDic(IRootRecord record, TraverserParam param, HashSet<object> set, HashSet<object> unset)
        {
            if (!_valueRecordDic.TryGetValue(param.FieldId, out ValueRecordDictionary dic))
            {
                return; //この index によるレコード更新は不要
            }
            RecordId rId = record.Id;
            // Removals run before additions, so a value in both unset and set leaves the record
            // indexed; emptied id sets stay in the dictionary.
            foreach (object unval in unset)
            {
                if (dic.TryGetValue(unval, out HashSet<RecordId> idSet))
                {
                    idSet.Remove(rId);
                }
            }
            foreach (object val in set)
            {
                if (!dic.TryGetValue(val, out HashSet<RecordId> idSet))
                {
                    dic[val] = idSet = new HashSet<RecordId>();
                }
                idSet.Add(rId);
            }
        }

        internal RecordId[] GetRecordIds(FieldId fieldId, IEnumerable<object> values, bool sort)
        {
            var set = new HashSet<RecordId>();

            // A unique dictionary takes priority over the index for the same field.
            UniqDictionary uniqDic = _table.UniqManager.GetUniqDictionary(fieldId);
            if (uniqDic != null)
            {
                //一意制約索引は1対1対応なので、uniqDicのルックアップのみで取得できる
                //補足：一意制約カラムの場合は index を作成しないので、代わりに、元から持つ一意制約辞書から取得する
                foreach (object val in values)
                {
                    if (uniqDic.TryGetValue(val, out RecordId rid))
                    {
                        set.Add(rid);
                    }
                }
            }
            else if (_valueRecordDic.TryGetValue(fieldId, out ValueRecordDictionary valueRecordDic))
            {
                //通常カラムは索引を使用して取得する
                foreach (object val in values)
                {
                    if (valueRecordDic.TryGetValue(val, out HashSet<RecordId> idSet))
                    {
                        set.AddRange(idSet);
                    }
                }
            }

            // Without sorting, the order follows the HashSet; a field with neither dictionary
            // yields an empty array.
            if (sort)
            {
                RecordId[] recordIds = set.ToArray();
                RecordId.Sort(recordIds, _table);
                return recordIds;
            }
            else
            {
                return set.ToArray();
            }
        }

        [Conditional("DEBUG")]
        private static void VerifyTargetField(IField field)
        {
            field.CanMakeIndex();
        }
    }
}
