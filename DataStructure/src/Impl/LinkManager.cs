/*
 * Records which fields of one table link to other tables and keeps the matching reverse entries in
 * the linked tables' LinkManagers. UpdateLinkDefinitions must run after the schema changes. It
 * drops the reverse entries added last time, walks the band tree to refill the field-to-table map
 * and build a traverser over TableLink fields, then rebuilds the list of linked tables. It then
 * re-registers reverse entries and prunes those whose target field has disappeared from this
 * table. CreateUpdater hands that traverser, optionally joined with this table's
 * RecordIndexManager updater, to the record-writing code. The lookup methods turn cell values into
 * record ids through the target table's index.
 */
using DataStructure.Impl.RecordAccess;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DataStructure.Impl
{
    /// <summary>
    /// レコードのリンク機能の管理と実装を行うクラス
    /// </summary>
    internal class LinkManager
    {
        //インスタンスは IImplTable にキャッシュされる

        /// <summary>
        /// テーブルリンクのレコード走査のためのパラメータ
        /// </summary>
        public class TableLinkParam: IMultistageRecordTraverserParam
        {
            /// <summary>
            /// Position in the traverser's shared AllParamList, taken from the list count when
            /// created, so values run 0..n-1 in depth-first band order.
            /// </summary>
            public int Index { get; }
            public TableId TableId { get; private set; }
            public FieldId FieldId { get; }
            public ITable LinkTable { get; private set; }
            public bool IsMultiValue { get; }

            public TableLinkParam(int index, TableId tableId, FieldId fieldId, ITable linkTable, bool isMultiValue)
            {
                Index = index;
                TableId = tableId;
                FieldId = fieldId;
                LinkTable = linkTable;
                IsMultiValue = isMultiValue;
            }
        }

        private readonly IImplTable _table;
        private readonly IDatabase _db;

        /// <summary>
        /// カラムごとのリンク情報を保持する辞書
        /// </summary>
        private readonly Dictionary<FieldId, TableId> _linkDic = new Dictionary<FieldId, TableId>();

        /// <summary>
        /// リンクしているテーブルのリスト
        /// </summary>
        private readonly List<ITable> _linkTableList = new List<ITable>();

        /// <summary>
        /// Stays null until UpdateLinkDefinitions runs; CreateUpdater then yields no table-link
        /// updater.
        /// </summary>
        private MultistageRecordTraverser<TableLinkParam> _multistageTraverser;

        /// <summary>
        /// 自テーブルで定義されている、他テーブルを参照しているリンク情報の辞書
        /// 自テーブルに対しての当該カラムへの値設定時に、他テーブルのデータを更新する
        /// </summary>
        private readonly SchemaLinkRefDictionary _linkRefDic = new SchemaLinkRefDictionary();

        public RecordIndexManager RecordIndexManager { get; }

        public LinkManager(IImplTable table)
        {
            _table = table;
            _db = table.Db;

            // Owns the value indexes for this table's own fields; LinkManager and
            // RecordIndexManager share the same table.
            RecordIndexManager = new RecordIndexManager(table);
        }

        public SchemaLinkRefDictionary LinkRefDictionary => _linkRefDic;

        /// <summary>
        /// テーブルリンクを保持しているかどうか
        /// </summary>
        public bool HasLink()
        {
            return _linkTableList.Count > 0;
        }

        private IImplTable GetImplTable(TableId tableId)
        {
            return _db.GetImplTable(tableId);
        }

        /// <summary>
        /// Latest age among this table and every table it links to; for example own age 5 with
        /// linked ages 7 and 3 gives 7.
        /// </summary>
        public long GetLinkAge()
        {
            if (_linkTableList.Count == 0)
            {
                return _table.Age;
            }
            return Math.Max(_linkTableList.Max(table => table.Age), _table.Age);
        }

        /// <summary>
        /// Latest age among tables that link to this one, taken from the reverse-entry keys; 0 when
        /// none do.
        /// </summary>
        public long GetLinkRefAge()
        {
            if (_linkRefDic.Count == 0)
            {
                return 0;
            }
            var db = _db; //this を入れるとエラー
            return _linkRefDic.Keys.Max(id => db.GetTable(id).Age);
        }

        /// <summary>
        /// リンク情報を保持したカラムIDの取得
        /// </summary>
        public FieldId[] GetLinkFieldIds()
        {
            return _linkDic.Keys.ToArray();
        }

        /// <summary>
        /// tableIdを持つテーブルをリンクしているFieldId
        /// </summary>
        public FieldId[] GetLinkFieldIds(TableId targetId)
        {
            // Linear scan; several fields may link the same table, so the result can hold more
            // than one id.
            return _linkDic.Where(pair => pair.Value == targetId).Select(pair => pair.Key).ToArray();
        }

        public void UpdateLinkDefinitions()
        {
            TableId tableId = _table.Id;

            // 辞書の全てのlinkRefを削除
            foreach (KeyValuePair<FieldId, TableId> keyValuePair in _linkDic)
            {
                FieldId fieldId = keyValuePair.Key;
                TableId lkTableId = keyValuePair.Value;
                // Must run before _linkDic is cleared, because _linkDic is the only record of
                // which reverse entries this table placed in other tables.
                GetImplTable(lkTableId).LinkManager.RemoveLinkRef(tableId, fieldId);
            }
            _linkDic.Clear();

            _multistageTraverser = new MultistageRecordTraverser<TableLinkParam>();
            // Fills _linkDic as a side effect while building the traverser, so the reverse-entry
            // loop below depends on this call running first; the traverser is null when no band
            // holds a TableLink field.
            _multistageTraverser.Traverser = CreateTraverserAndUpdateDic(_table.GetRootBand(), _multistageTraverser.AllParamList);

            UpdateLinkTableList();

            // linkRef を更新
            foreach (KeyValuePair<FieldId, TableId> keyValuePair in _linkDic)
            {
                FieldId fieldId = keyValuePair.Key;
                TableId linkTableId = keyValuePair.Value;
                IImplTable linkTable = GetImplTable(linkTableId);
                // A field that cannot be found yields an empty search target, and
                // ConsistentLinkRef never prunes empty targets.
                FieldId searchTargetFieldId = _table.GetField(fieldId)?.LinkInfo.LinkFieldId ?? FieldId.Empty;
                // Registers this table and field in the linked table's manager, keyed by this
                // table's id.
                linkTable.LinkManager.AddLinkRef(tableId, fieldId, searchTargetFieldId);
            }

            // linkRef は片方の変更時にしか同期しないため、
            // 片方の削除側属性等の変更により、リンク定義を再収集した場合、本リンクを再構築する必要がある
            ConsistentLinkRef();
        }

        [SuppressMessage("Style", "IDE0060:未使用のパラメーターを削除します", Justification = "<保留中>")]
        private RecordTraverser<TableLinkParam> CreateTraverserAndUpdateDic(IBand band, List<TableLinkParam> allParamList)
        {
            TableId tableId = _table.Id;
            List<TableLinkParam> list = new List<TableLinkParam>();
            foreach (FieldId fieldId in band.FieldIds)
            {
                IField field = band.GetField(fieldId);
                // Fields that are not links, or whose link info is invalid, are left out of both
                // the map and the traverser.
                if (field == null || !field.IsLink())
                {
                    continue;
                }
                if (!field.IsLinkInfoValid())
                {
                    continue;
                }
                TableId linkTableId = field.LinkInfo.LinkTableId;
                // Every valid link field goes into the map, but only TableLink fields get a
                // traverser parameter.
                _linkDic[fieldId] = linkTableId;
                if (field.DataType == DataType.TableLink)
                {
                    ITable linkTable = _db.GetTable(linkTableId);
                    var param = new TableLinkParam(allParamList.Count, tableId, fieldId, linkTable, field.IsMultiValue);
                    allParamList.Add(param);
                    list.Add(param);
                }
            }
            List<RecordTraverser<TableLinkParam>> childTraversers = band.GetChildren().Select(childBand =>
                CreateTraverserAndUpdateDic(childBand, allParamList)).Where(childTraverser => childTraverser != null).ToList();
            // A band returns null when neither it nor any descendant has a TableLink field, so
            // empty subtrees are pruned from the traverser.
            if (list.Count > 0 || childTraversers.Count > 0)
            {
                return new RecordTraverser<TableLinkParam>(band.Id, list, childTraversers.ToArray());
            }
            return null;
        }

        //テーブルリンクしているテーブルのリストを取得
        private void UpdateLinkTableList()
        {
            _linkTableList.Clear();
            IDatabase db = _db;
            // The set removes duplicates, so a table linked by several fields appears once.
            HashSet<TableId> linkTableIdSet = new HashSet<TableId>(_linkDic.Values);
            _linkTableList.AddRange(linkTableIdSet.Select(db.GetTable));
        }

        private void ConsistentLinkRef()
        {
            IImplTable table = _table; //this.table によるフィールド参照を避けるためのローカル変数
            //リンク情報から存在しないカラムの情報を消す
            //fieldIdは被参照側を指すので searchTargetFieldId が存在しないなら消していい
            //操作側がfieldIdを直接指定してなかったとしても searchTargetFieldId を通じてガーベッジ除去できる
            foreach (Dictionary<FieldId, FieldId> pair in _linkRefDic.Values)
            {
                // Iterates over a snapshot, because removing from the dictionary inside a foreach
                // over it would throw; inner dictionaries that become empty are kept, so their
                // table ids still count in GetLinkRefAge.
                foreach (KeyValuePair<FieldId, FieldId> innerPair in pair.ToArray())
                {
                    FieldId searchTargetFieldId = innerPair.Value;
                    if (!searchTargetFieldId.IsEmpty)
                    {
                        if (table.GetField(searchTargetFieldId) == null)
                        {
                            pair.Remove(innerPair.Key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the linked table's manager. tableId and fieldId name the referring table and its
        /// link field, and searchTargetFieldId names the field in this table that the link matches
        /// on. The inner dictionary is created on first use, and a repeated call overwrites the
        /// earlier target.
        /// </summary>
        private void AddLinkRef(TableId tableId, FieldId fieldId, FieldId searchTargetFieldId)
        {
            SchemaLinkRefDictionary dic = _linkRefDic;
            if (!dic.TryGetValue(tableId, out Dictionary<FieldId, FieldId> pDic))
            {
                dic[tableId] = pDic = new Dictionary<FieldId, FieldId>();
            }
            pDic[fieldId] = searchTargetFieldId;
        }
 
        private void RemoveLinkRef(TableId tableId, FieldId fieldId)
        {
            // An unknown table or field is a no-op.
            if (!_linkRefDic.TryGetValue(tableId, out Dictionary<FieldId, FieldId> pDic))
            {
                return;
            }
            pDic.Remove(fieldId);
        }

        /// <summary>
        /// レコードの書き込み中レコードから、他テーブルの値を更新する機能を起動するための
        /// レコード走査用クラスを作成する
        /// </summary>
        /// <param name="recordAction">走査したレコードに対して更新処理を行うための関数</param>
        /// <param name="tableLinkOnly">文字テーブルリンク、文字自動入力カラムのみを対象とするか</param>
        public IMultistageRecordUpdater CreateUpdater(Action<IRootRecord, TableLinkParam, HashSet<object>, HashSet<object>> recordAction, bool tableLinkOnly)
        {
            if (tableLinkOnly)
            {
                // When no traverser exists this yields null.
                return _multistageTraverser?.CreateUpdater(recordAction);
            }
            else
            {
                // Joins the table-link updater with the index updater, so a single write updates
                // both linked data and indexes.
                return MultistageDoubleUpdater.Create(
                       _multistageTraverser?.CreateUpdater(recordAction),
                       RecordIndexManager.CreateUpdater());
            }
        }

        //リンクしているレコード群 の RecordId を取得
        public RecordId[] GetRecordIdsForLink(TableId linkTableId, FieldId linkFieldId, object value, bool sort)
        {
            // A null value or a deleted target table short-circuits to an empty result with no
            // index lookup.
            if (value == null)
            {
                return RecordId.EmptyArray;
            }
            IImplTable linkTable = _db.GetImplTable(linkTableId);
            if (linkTable.IsDeleted)
            {
                return RecordId.EmptyArray;
            }
            return linkTable.GetRecordIndexManager().GetRecordIds(linkFieldId, new[] { value }, sort);
        }

        /// <summary>
        /// リンクパラメータの条件を満たすレコードの
        /// RecordIdを取得
        /// </summary>
        public RecordId[] FindAutoLinkedRecordIds(IRootRecord rootRecord, FieldId destFieldId, ITable srcTable, FieldId srcFieldId, bool sort)
        {
            //起点取得
            IField destFieldInfo = _table.GetField(destFieldId);
            if (destFieldInfo == null)
            {
                return RecordId.EmptyArray;
            }
            // Gathers every value of the destination field across the record's band rows. Example:
            // cells "A" and ["A","B",null] give the set {A, B}, which is then looked up in
            // srcTable's index on srcFieldId.
            CellFinder cellFinder = new CellFinder(destFieldInfo);
            var valueSet = new HashSet<object>();
            cellFinder.Find(rootRecord, (record, field) =>
            {
                object val = record.GetCell(field.Id);
                AddValues(val, field.IsMultiValue, valueSet);
            });
            return srcTable.GetRecordIndexManager().GetRecordIds(srcFieldId, valueSet, sort);
        }

        /// <summary>
        /// A multi-value cell is treated as an Array; null elements are skipped, and the set drops
        /// repeats.
        /// </summary>
        private static void AddValues(object val, bool isMultiValue, ISet<object> valueSet)
        {
            if (val == null)
            {
                return;
            }
            if (isMultiValue)
            {
                foreach (object element in val as Array)
                {
                    if (element != null)
                    {
                        valueSet.Add(element);
                    }
                }
            }
            else
            {
                valueSet.Add(val);
            }
        }
    }
}
