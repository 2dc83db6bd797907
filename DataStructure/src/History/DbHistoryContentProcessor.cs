/*
 * Rebuilds a database's table and value-list definitions as of a chosen age, and resolves display
 * names for users, terminals, tables, value lists and records in a history view. AddContent must
 * be fed history entries in non-decreasing age order; each entry updates the name maps and appends
 * to a per-ID timeline of serialized contents, where each item covers the half-open age range
 * [Age, EndAge). SetupDb then binary-searches every timeline for the item covering a given age and
 * applies those contents to an IDatabase as one TransactionData. User and terminal names come from
 * SetShareSpaceResult, whose maps can be shared between processors through the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WebApiCommon.License;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;
using DataStructure.Serialization;
using UtilitiesLib.Basic;
using UtilitiesLib.Collections;

namespace DataStructure.History
{
    public class DbHistoryContentProcessor
    {
        /// <summary>
        /// Age written into every stored schema and dummy value list, so the restored definitions
        /// do not depend on the ages they were recorded at.
        /// </summary>
        private const long ContentAge = 1;

        /// <summary>
        /// These three collections hold current names from the share-space result and are the only
        /// state the constructor can take from another processor.
        /// </summary>
        private readonly Dictionary<int, string> _currentUserNameDic;
        private readonly HashSet<int> _currentDeletedUserSet;
        private readonly Dictionary<long, string> _currentTerminalNameDic;

        /// <summary>
        /// Names and IDs seen in the history entries themselves, filled by StoreNames during
        /// AddContent.
        /// </summary>
        private readonly HashSet<int> _historyUserSet = new HashSet<int>();
        private readonly Dictionary<long, string> _historyTerminalNameDic = new Dictionary<long, string>();

        /// <summary>
        /// Each list is indexed by table or value-list ID; the null argument serves as the default
        /// for these lists.
        /// </summary>
        private readonly FlexibleList<string> _tableNames = new FlexibleList<string>(null);
        private readonly FlexibleList<bool> _deletedTables = new FlexibleList<bool>(null);
        private readonly FlexibleList<string> _valueListNames = new FlexibleList<string>(null);
        private readonly FlexibleList<bool> _deletedValueList = new FlexibleList<bool>(null);

        /// <summary>
        /// Per table ID, a list indexed by record ID holding record names taken from history.
        /// </summary>
        private readonly FlexibleList<FlexibleList<string>> _recordNames = new FlexibleList<FlexibleList<string>>(null);

        /// <summary>
        /// Per-ID timelines of ContentItem built by AddContentItem, ordered by Age so that SetupDb
        /// can binary-search them.
        /// </summary>
        private readonly FlexibleList<ContentList> _tableAddContents = new FlexibleList<ContentList>(() => new ContentList());
        private readonly FlexibleList<ContentList> _valueListContents = new FlexibleList<ContentList>(() => new ContentList());

        /// <summary>
        /// Highest ages accepted so far; -1 lets the first AddContent through.
        /// </summary>
        private long _lastDbAge = -1;
        private long _lastSettingAge = -1;

        public DbHistoryContentProcessor(DbHistoryContentProcessor processor = null)
        {
            // The same dictionary and set instances as the given processor are reused, not copied,
            // so a later SetShareSpaceResult on either processor changes the names both of them
            // see.
            _currentUserNameDic = processor?._currentUserNameDic ?? new Dictionary<int, string>();
            _currentDeletedUserSet = processor?._currentDeletedUserSet ?? new HashSet<int>();
            _currentTerminalNameDic = processor?._currentTerminalNameDic ?? new Dictionary<long, string>();
        }

        public void SetupDb(IDatabase db, long dbAge)
        {
            var transactionData = new TransactionData();

            // A one-age range [dbAge, dbAge + 1); ContentItem.CompareTo reports 0 for any stored
            // item whose range overlaps it, that is, the item in force at dbAge.
            var target = new ContentItem { Age = dbAge, EndAge = dbAge + 1 };

            AddTransactionData(_tableAddContents, TransactionSerializer.Kind.AssignedAddingTable, target, transactionData);
            AddTransactionData(_valueListContents, TransactionSerializer.Kind.AssignedAddingValueList, target, transactionData);

            // The database is touched only when at least one table or value list had non-null
            // content at dbAge.
            if (transactionData.HasData())
                db.ApplyTransactionData(dbAge, transactionData);
        }

        private static void AddTransactionData(FlexibleList<ContentList> flexList, TransactionSerializer.Kind kind, ContentItem target, TransactionData transactionData)
        {
            // Starts at ID 1, so whatever is stored under index 0 is never applied.
            for (var value = 1; value < flexList.Count; value++)
            {
                var list = flexList[value];
                // BinarySearch is valid here because AddContentItem appends items with
                // non-overlapping ranges in order. Example: items [3,7) and [7,MaxValue) with
                // dbAge 7 give target [7,8), which sorts after the first and matches the second.
                var index = list.BinarySearch(target);
                if (index >= 0)
                {
                    var content = list[index].ContentBytes;
                    // Null bytes mark a table or value list deleted at that age, so nothing is
                    // added for it.
                    if (content != null)
                        transactionData.Add(kind, content);
                }
            }
        }

        public void AddContent(DbHistoryContent content)
        {
            // Equal ages are accepted; a smaller DbAge or SettingAge than the previous call
            // throws, because timelines are only ever appended to.
            if (content.DbAge < _lastDbAge || content.SettingAge < _lastSettingAge)
                throw new ArgumentException("呼び出し不正。age が戻っている。");

            StoreNames(content);
            // StoreNames runs first, and the ages are recorded only after both steps succeed, so
            // an exception leaves the age check where it was.
            StoreDbContents(content.DbAge, content.Detail.Items, content.Detail.ItemAges);
            _lastDbAge = content.DbAge;
            _lastSettingAge = content.SettingAge;
        }

        private void StoreDbContents(long dbAge, DbHistoryDetailItemContent[] items, long[] itemAges)
        {
            for (var index = 0; index < items.Length; index++)
            {
                var item = items[index];
                // When per-item ages are given, each item overrides the entry's DbAge, letting one
                // entry place its items at different ages.
                if (itemAges != null)
                    dbAge = itemAges[index];

                var tableContent = item.T;
                if (tableContent != null)
                    StoreTableContent(dbAge, item.Kind, tableContent);

                var valueListContent = item.V;
                if (valueListContent != null)
                    StoreValueListContent(dbAge, item.Kind, valueListContent);
            }
        }

        /// <summary>
        /// The age is read from the schema here, before StoreTableContent calls SetAge and
        /// overwrites it with ContentAge; reversing that order would file every schema at age 1.
        /// </summary>
        public void StoreTableContentForSchema(DbHistoryDetailItemContent.TableContent tableContent)
        {
            long dbAge;
            TransactionSerializer.Kind kind;

            if (tableContent.Add != null)
            {
                dbAge = tableContent.Add.TableSchema.Age;
                kind = TransactionSerializer.Kind.AssignedAddingTable;
            }
            else if (tableContent.Sc != null)
            {
                dbAge = tableContent.Sc.Schema.Age;
                kind = TransactionSerializer.Kind.UpdatingSchema;
            }
            else
                throw new ArgumentException("不正な tableContent");

            StoreTableContent(dbAge, kind, tableContent);
        }

        private void StoreTableContent(long dbAge, TransactionSerializer.Kind kind, DbHistoryDetailItemContent.TableContent tableContent)
        {
            // The element is used without a null check, relying on the ContentList factory passed
            // to this list.
            var list = _tableAddContents[tableContent.Id];

            // Kinds not listed fall out of the switch and leave the timeline unchanged.
            switch (kind)
            {
                case TransactionSerializer.Kind.AssignedAddingTable:
                    {
                        var content = tableContent.Add;
                        SetAge(content);
                        AddContentItem(list, dbAge, content);
                        return;
                    }
                case TransactionSerializer.Kind.AddingTable:
                case TransactionSerializer.Kind.AddingRecord:
                    throw new ArgumentException("あり得ない呼び出し：" + kind);

                case TransactionSerializer.Kind.DeletingTable:
                    // A null content closes the previous item and records the table as absent from
                    // this age on.
                    AddContentItem(list, dbAge, null);
                    return;

                case TransactionSerializer.Kind.ChangingTableInfo:
                    {
                        // Starts from the latest stored header so that a rename keeps the existing
                        // schema; the incoming Add is used only when nothing is stored or the
                        // table was last deleted. If neither exists, the change is dropped.
                        var content = GetTableContent(list) ?? tableContent.Add;
                        if (content != null)
                        {
                            content.TableSchema.Name = tableContent.Name;
                            AddContentItem(list, dbAge, content);
                        }
                        return;
                    }
                case TransactionSerializer.Kind.UpdatingSchema:
                    {
                        // Same base as a rename, but the schema inside the header is replaced by
                        // the incoming one after its ages are reset.
                        var content = GetTableContent(list) ?? tableContent.Add;
                        if (content != null)
                        {
                            var schemaContent = tableContent.Sc;
                            SetAge(schemaContent);
                            content.TableSchema.Schema = schemaContent.Schema;
                            AddContentItem(list, dbAge, content);
                        }
                        return;
                    }
            }
        }

        private static TableHeaderContent GetTableContent(ContentList list)
        {
            // Only the last item matters because changes always build on the newest state; a
            // deleted or empty timeline yields null.
            var item = list.LastOrDefault();
            if (item?.ContentBytes == null)
                return null;

            return TransactionSerializer.DeserializeContent<TableHeaderContent>(TransactionSerializer.Kind.AssignedAddingTable, item.ContentBytes);
        }

        private void StoreValueListContent(long dbAge, TransactionSerializer.Kind kind, DbHistoryDetailItemContent.ValueListContent valueListContent)
        {
            // Value lists are always rebuilt from ID, name and data type, so add and change both
            // produce a full dummy definition rather than a patch of the old one.
            var list = _valueListContents[valueListContent.Id];

            switch (kind)
            {
                case TransactionSerializer.Kind.AssignedAddingValueList:
                    {
                        var content = CreateValueListContent(valueListContent);
                        AddContentItem(list, dbAge, content);
                        return;
                    }
                case TransactionSerializer.Kind.AddingValueList:
                    throw new ArgumentException("あり得ない呼び出し：" + kind);

                case TransactionSerializer.Kind.DeletingValueList:
                    AddContentItem(list, dbAge, null);
                    return;

                case TransactionSerializer.Kind.ChangingValueList:
                    {
                        var content = CreateValueListContent(valueListContent);
                        AddContentItem(list, dbAge, content);
                        return;
                    }
            }
        }

        private static ValueListContent CreateValueListContent(DbHistoryDetailItemContent.ValueListContent content)
        {
            // A missing data type falls back to the enum's default value.
            return ValueListContent.CreateDummy(ContentAge, content.Id, content.Name, content.DataType ?? default);
        }

        private static void AddContentItem(ContentList list, long dbAge, object content)
        {
            // Contents are compared and stored as serialized bytes, so later mutation of the
            // object cannot alter a stored item.
            var contentBytes = content == null ? null : TransactionSerializer.SerializeContent(content);

            var last = list.LastOrDefault();
            if (last != null)
            {
                // A content identical to the current last item is skipped, keeping that item's
                // range open instead of splitting it into two identical ranges.
                if (ObjectUtility.BytesEquals(contentBytes, last.ContentBytes))
                    return;

                // Closing the previous item at dbAge keeps ranges contiguous and non-overlapping;
                // the new item's EndAge stays at long.MaxValue until the next change.
                last.EndAge = dbAge;
            }

            var item = new ContentItem { Age = dbAge, ContentBytes = contentBytes };

            list.Add(item);
        }

        /// <summary>
        /// 初期状態になるスキーマ情報について、下限を 0 にして、無条件での復元を可能に。
        /// </summary>
        private static void SetAge(TableHeaderContent content)
        {
            // Only the table schema's ages are reset; the header's other fields are serialized as
            // given.
            SetAge(content.TableSchema);
        }

        private static void SetAge(TableSchemaContent content)
        {
            content.Age = ContentAge;
            content.InfoAge = ContentAge;
            SetAge(content.Schema);
        }

        private static void SetAge(TableIdSchemaContent content)
        {
            SetAge(content.Schema);
        }

        private static void SetAge(SchemaContent content)
        {
            content.Age = ContentAge;
        }

        /// <summary>
        /// Compares by age range: one item is less than another when it ends at or before the
        /// other's start, and equal when their ranges overlap.
        /// </summary>
        private class ContentItem : IComparable<ContentItem>
        {
            public long Age { get; set; }
            public long EndAge { get; set; } = long.MaxValue;
            public byte[] ContentBytes { get; set; }

            public int CompareTo(ContentItem other)
            {
                // Example: [5,9) against [7,8) neither ends before the other starts, so they
                // compare equal; [5,9) against [9,10) returns -1 because 9 <= 9.
                if (this == other)
                    return 0;

                if (other == null)
                    return +1;

                if (EndAge <= other.Age)
                    return -1;

                if (other.EndAge <= Age)
                    return +1;

                return 0;
            }
        }

        private class ContentList : List<ContentItem>
        {
        }

        public void SetShareSpaceResult(SpaceId spaceId, ShareSpaceResult result)
        {
            // A missing result or space list leaves the previous names untouched; otherwise all
            // three collections are cleared and rebuilt.
            var spaceList = result?.ShareSpaces;
            if (spaceList == null)
                return;

            _currentUserNameDic.Clear();
            _currentDeletedUserSet.Clear();
            _currentTerminalNameDic.Clear();

            foreach (var space in spaceList)
            {
                // Users are taken only from the space matching spaceId; deleted users get a name
                // too and are also marked deleted.
                if (spaceId == space?.GetSpaceId())
                {
                    var aliveUsers = space?.AliveUsers;
                    if (aliveUsers != null)
                        foreach (var aliveUser in aliveUsers)
                            _currentUserNameDic[aliveUser.User] = aliveUser.GetDisplayName();

                    var deletedUsers = space?.DeletedUsers;
                    if (deletedUsers != null)
                        foreach (var deletedUser in deletedUsers)
                        {
                            _currentUserNameDic[deletedUser.User] = deletedUser.GetDisplayName();
                            _currentDeletedUserSet.Add(deletedUser.User);
                        }
                }

                // Terminals are collected from every space in the result, not just the matching
                // one; entries with an empty name are skipped.
                var terminalList = space?.Terminals;
                if (terminalList != null)
                    foreach (var terminalProperty in terminalList)
                    {
                        if (!string.IsNullOrEmpty(terminalProperty?.Name))
                            _currentTerminalNameDic[terminalProperty.Terminal] = terminalProperty.Name;
                    }
            }
        }

        private void StoreNames(DbHistoryContent content)
        {
            var userId = content.GetUserId();
            // Only the ID is recorded for users; their names are resolved from the current
            // share-space data in GetUserName.
            if (!userId.IsEmpty)
                _historyUserSet.Add(userId.Value);

            var terminal = content.Terminal;
            if (!string.IsNullOrEmpty(terminal?.Name))
                _historyTerminalNameDic[terminal.Id] = terminal.Name;

            StoreNames(content.Detail.Items);
        }

        private void StoreNames(DbHistoryDetailItemContent[] items)
        {
            if (items == null)
                return;

            foreach (var item in items)
            {
                var t = item.T;
                if (t != null)
                {
                    // Later entries overwrite earlier names, so each ID ends with its most recent
                    // non-null name.
                    if (t.Name != null)
                        _tableNames[t.Id] = t.Name;

                    // Deletion flags are only ever set, never cleared, so a table deleted once
                    // stays reported as deleted.
                    if (item.IsTableDeleted())
                        _deletedTables[t.Id] = true;

                    var recNames = t.RNames;
                    if (recNames != null)
                    {
                        var list = _recordNames[t.Id];
                        if (list == null)
                            _recordNames[t.Id] = list = new FlexibleList<string>(null);

                        // RNames runs parallel to Records: the name at each position belongs to
                        // the record ID at the same position, and null names leave earlier names
                        // in place.
                        for (var index = 0; index < recNames.Length; index++)
                        {
                            if (recNames[index] != null)
                            {
                                var id = t.Records[index];
                                list[id] = recNames[index];
                            }
                        }
                    }
                }

                var v = item.V;
                if (v != null)
                {
                    if (v.Name != null)
                        _valueListNames[v.Id] = v.Name;

                    // As with tables, a value list once deleted stays flagged.
                    if (item.IsValueListDeleted())
                        _deletedValueList[v.Id] = true;
                }
            }
        }

        public string GetUserName(SpaceUserId userId)
        {
            if (userId.IsEmpty)
                return null;

            // Only current share-space names are consulted; an ID seen only in history gets the
            // placeholder string.
            if (_currentUserNameDic.TryGetValue(userId.Value, out var name))
                return name;

            return "(不明)";
        }

        /// <summary>
        /// データベースの格納状態により、true のユーザーIDは確実に Deleted である。
        /// しかし、false のユーザー ID に対し、ユーザーの登録状況が過去にその共有スペースであったのかは保証しない。
        /// </summary>
        public bool IsUserDeleted(SpaceUserId userId)
            => _currentDeletedUserSet.Contains(userId.Value);


        /// <summary>
        /// Each ID appears once because the IDs come from a set.
        /// </summary>
        public SpaceUserId[] GetHistoryUserIds()
            => _historyUserSet.Select(SpaceUserId.Get).ToArray();


        public TerminalId[] GetHistoryTerminalIds()
            => _historyTerminalNameDic.Keys.Select(TerminalId.Get).ToArray();

        public string GetTerminalName(TerminalId terminalId)
        {
            if (terminalId.IsEmpty)
                return null;

            // Current share-space names take priority over names recorded in history entries.
            if (_currentTerminalNameDic.TryGetValue(terminalId.Id, out var names))
                return names;

            if (_historyTerminalNameDic.TryGetValue(terminalId.Id, out names))
                return names;

            return "(不明)";
        }

        public string GetTableName(TableId tableId) => _tableNames[tableId.Value];

        public int[] GetNotEmptyTableValues(Func<int, bool> isPermitted) => GetNotEmptyValues(_tableNames, isPermitted);

        public bool IsTableDeleted(int tableValue) => _deletedTables[tableValue];

        /// <summary>
        /// Yields null when the table has no recorded record names.
        /// </summary>
        public string GetDeletedRecordName(int tableValue, int recordValue)
            => _recordNames[tableValue]?[recordValue];

        /// <summary>
        /// The length of the table's record-name list, or 0 when the table has none.
        /// </summary>
        public int GetRecordElementCount(int tableValue)
            => _recordNames[tableValue]?.Count ?? 0;

        public string GetValueListName(int valueListValue)
            => _valueListNames[valueListValue];

        public int[] GetNotEmptyValueListValues() => GetNotEmptyValues(_valueListNames);

        public bool IsValueListDeleted(int valueListValue) => _deletedValueList[valueListValue];

        /// <summary>
        /// 過去の全時期にて null でなかった ID を列挙する。
        /// </summary>
        private static int[] GetNotEmptyValues(IList<string> nameList, Func<int, bool> isPermitted = null)
        {
            // An index is kept when it ever had a non-null name and passes the optional filter;
            // with no filter, every named index is kept. Example: names [null, "A", null, "B"]
            // with no filter yield [1, 3].
            var list = new List<int>();

            for (var index = 0; index < nameList.Count; index++)
                if (nameList[index] != null)
                    if (isPermitted?.Invoke(index) ?? true)
                        list.Add(index);

            return list.ToArray();
        }
    }
}
