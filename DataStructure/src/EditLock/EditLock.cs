/*
 * Tracks edit locks that sessions hold on the whole database, single tables, table records and
 * value lists, and saves that state to and restores it from flat content objects. LockManager
 * checks each request against every owner already recorded for the targets it names. When nothing
 * overlaps, it issues a new, rising lock number, records the owner in its per-target dictionaries
 * and keeps the request in _lockInfoDic, so Unlock, UnlockAll and UnlockDeadSessions can later
 * undo exactly those entries. TableLockInfo describes one table's part of a request and tells
 * whether held coverage includes a needed coverage. Every public method of LockManager that reads
 * or changes the lock tables takes the single _lock monitor.
 */
using DataStructure.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UtilitiesLib;
using WebApiCommon.Db;
using WebApiCommon.ShareSpace.UserControl;

namespace DataStructure.EditLock {
    /// <summary>
    /// Describes the lock coverage for one table: either the whole table or a set of records. A
    /// null record set means no records. RecordIds reports it as an empty array and GetWebContent
    /// sends it as a null Records array.
    /// </summary>
    public class TableLockInfo {
        /// <summary>
        /// Kept as a set so repeated record ids collapse and LockCheck can test membership quickly.
        /// It stays null until the first record is added.
        /// </summary>
        private HashSet<RecordId> _recordIdSet = null;

        public TableId TableId { get; set; }
        public bool IsTableAll { get; set; } = false;
        /// <summary>
        /// The getter copies the set into a new array on each call, so callers cannot change the
        /// set through it. Assigning null clears the set, and assigning an array removes
        /// duplicates, e.g. {4, 4, 7} becomes a two-element set.
        /// </summary>
        public RecordId[] RecordIds { get => _recordIdSet?.ToArray() ?? RecordId.EmptyArray; set => _recordIdSet = (value == null) ? null : new HashSet<RecordId>(value); }

        public TableLockInfo() {
        }

        /// <summary>
        /// Builds the table and record ids through idCreator from their raw web values. The record
        /// ids are created under the TableId assigned on the line before, so that assignment must
        /// come first.
        /// </summary>
        public TableLockInfo(TableLockInfoWebContent content, IdCreator idCreator) {
            this.TableId = idCreator.GetTableId(content.Table);
            this.IsTableAll = content.IsTableAll;

            {
                // With no Records in the content the set stays null, which LockCheck treats as
                // holding no records.
                if (content.Records != null) {
                    this.RecordIds = content.Records.Select(id => idCreator.GetRecordId(TableId, id)).ToArray();
                }
            }
        }

        /// <summary>
        /// Records is null rather than empty when no record was ever added, matching how the
        /// constructor reads it back.
        /// </summary>
        public TableLockInfoWebContent GetWebContent() {
            var content = new TableLockInfoWebContent() {
                Table = this.TableId.Value,
                IsTableAll = this.IsTableAll,
                Records = _recordIdSet?.Select(id => id.Value).ToArray()
            };

            return content;
        }

        /// <summary>
        /// Creates the set on first use. Adding an id already present leaves the set unchanged.
        /// </summary>
        public void AddRecordId(RecordId recordId) {
            if (_recordIdSet == null) {
                _recordIdSet = new HashSet<RecordId>() { recordId };
            }
            else {
                _recordIdSet.Add(recordId);
            }
        }

        /// <summary>
        /// Merges the given ids into the set, or creates the set from them when none exists yet.
        /// </summary>
        public void AddRecordIds(RecordId[] recordIds) {
            if (_recordIdSet == null) {
                _recordIdSet = new HashSet<RecordId>(recordIds);
            }
            else {
                _recordIdSet.AddRange(recordIds);
            }
        }

        /// <summary>
        /// Widens this coverage to include another. Whole-table coverage absorbs everything, so
        /// once either side is whole-table the result is whole-table with no record list. Otherwise
        /// the record ids are joined, e.g. {1, 2} plus {2, 3} gives {1, 2, 3}.
        /// </summary>
        public void Add(TableLockInfo otherInfo) {
            if (IsTableAll) {
                return;
            }
            if (otherInfo.IsTableAll) {
                this.IsTableAll = true;
                this.RecordIds = null;
                return;
            }

            this.AddRecordIds(otherInfo.RecordIds);
        }

        /// <summary>
        /// Returns whether this held coverage includes the needed one. A held whole table covers
        /// anything, and records alone never meet a whole-table need. Otherwise every needed record
        /// must be in the set. Example: held {1, 2} passes a need of {2} and fails a need of {3}; a
        /// need with no records passes even when nothing is held.
        /// </summary>
        public bool LockCheck(TableLockInfo necessaryInfo) {
            if (IsTableAll) {
                return true;
            }
            if (necessaryInfo.IsTableAll) {
                return false;
            }
            var recordIdSet = _recordIdSet;
            foreach (var id in necessaryInfo.RecordIds) {
                // Checked inside the loop, so a null set only fails when at least one record is
                // actually needed.
                if (recordIdSet == null) {
                    return false;
                }
                if (recordIdSet.Contains(id) == false) {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Flat, serializable snapshot of a LockManager. Within each group, entry i of the lock number
    /// or value list array goes with entry i of the matching session id and user id arrays.
    /// </summary>
    public class LockManagerContent {
        /// <summary>
        /// DbSessionId and DbUserId describe the whole-database owner. GetContent writes 0 for both
        /// when there is none.
        /// </summary>
        public long DbSessionId;
        public int DbUserId;
        public int[] AddingTableUserIds;
        public int[] ValueListUserIds;
        public int[] AddingValueListUserIds;

        /// <summary>
        /// Highest lock number issued. Restoring takes the larger of this and the new manager's
        /// base, so numbers keep rising.
        /// </summary>
        public long LastLockNo { get; set; } = 0;
        public LockInfoServerContent[] NoAndLocks { get; set; } = null;
        public TableLockContent[] Tables { get; set; } = null;
        public long[] AddingTableLockNos { get; set; } = null;
        public long[] AddingTableSessionIds { get; set; } = null;
        public int[] ValueLists { get; set; } = null;
        public long[] ValueListSessionIds { get; set; } = null;
        public long[] AddingValueListLockNos { get; set; } = null;
        public long[] AddingValueListSessionIds { get; set; } = null;
    }

    /// <summary>
    /// Holds all current lock owners, indexed by target so a request can find conflicts. It also
    /// keeps each granted request under its lock number so the request can be released.
    /// </summary>
    public class LockManager : ILockManager {
        /// <summary>
        /// Seeds lock numbering with the clock ticks at creation. On a fresh manager the first lock
        /// gets BaseLockNo + 1.
        /// </summary>
        public long BaseLockNo { get; } = DateTime.Now.Ticks;
        private long _lastLockNo;
        /// <summary>
        /// Owner of the whole-database lock, or null when none is held.
        /// </summary>
        private LockOwner _dbLockOwner;
        public event EventHandler<LockResult> LockChanged;

        [System.Diagnostics.Conditional("DEBUG")]
        private void NotifyLockChanged(LockResult result) {
            LockChanged?.Invoke(this, result);
        }

        /// <summary>
        /// Guards _lastLockNo, _dbLockOwner and every dictionary below.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Granted requests by lock number. This is what Unlock, UnlockAll and the dead-session
        /// sweep walk to undo locks.
        /// </summary>
        private Dictionary<EditLockNo, LockInfo> _lockInfoDic = new Dictionary<EditLockNo, LockInfo>();
        /// <summary>
        /// Per-table owners. RealLock creates entries on demand, and RealUnlock does not remove
        /// them once they are empty.
        /// </summary>
        private Dictionary<TableId, TableLock> _tableLockDic = new Dictionary<TableId, TableLock>();
        /// <summary>
        /// Owners from requests that name an empty TableId, keyed by lock number because there is
        /// no table id to key them by.
        /// </summary>
        private Dictionary<EditLockNo, LockOwner> _addingTableLockOwnerDic = new Dictionary<EditLockNo, LockOwner>();
        /// <summary>
        /// Owners of locks on single value lists.
        /// </summary>
        private Dictionary<ValueListId, LockOwner> _valueListLockOwnerDic = new Dictionary<ValueListId, LockOwner>();
        /// <summary>
        /// Owners from requests that name an empty ValueListId, keyed by lock number.
        /// </summary>
        private Dictionary<EditLockNo, LockOwner> _addingValueListLockOwnerDic = new Dictionary<EditLockNo, LockOwner>();

        public LockManager() {
            _lastLockNo = BaseLockNo;
        }

        /// <summary>
        /// Restores a manager from GetContent output; a null content gives an empty manager.
        /// Parallel arrays are read only up to the shorter of the id and session id arrays, and a
        /// missing user id becomes 0.
        /// </summary>
        public LockManager(LockManagerContent content, IdCreator idCreator) : this() {
            if (content == null) {
                return;
            }

            // Example: with BaseLockNo 1000 and a saved LastLockNo 1500 the next lock is 1501;
            // with a saved 900 it is 1001.
            this._lastLockNo = Math.Max(BaseLockNo, content.LastLockNo);
            {
                if (content.NoAndLocks != null) {
                    // ToDictionary throws on duplicate lock numbers, so the saved content must
                    // hold each number only once.
                    this._lockInfoDic = content.NoAndLocks.ToDictionary(info => new EditLockNo(info.LockNo), info => new LockInfo(info, idCreator));
                }
            }
            this._dbLockOwner = GetLockOwner(content.DbSessionId, content.DbUserId);
            {
                if (content.Tables != null) {
                    // This also throws if two saved tables map to the same TableId.
                    this._tableLockDic = content.Tables.ToDictionary(tableLock => idCreator.GetTableId(tableLock.Table), tableLock => new TableLock(tableLock, idCreator));
                }

                if (content.AddingTableLockNos != null && content.AddingTableSessionIds != null) {
                    // E.g. 3 lock numbers and 2 session ids restore only the first 2 entries.
                    var min = Math.Min(content.AddingTableLockNos.Length, content.AddingTableSessionIds.Length);
                    for (var i = 0; i < min; ++i) {
                        var lockNo = new EditLockNo(content.AddingTableLockNos[i]);
                        _addingTableLockOwnerDic[lockNo] = GetLockOwner(content.AddingTableSessionIds, content.AddingTableUserIds, i);
                    }
                }
            }
            if (content.ValueLists != null && content.ValueListSessionIds != null) {
                var min = Math.Min(content.ValueLists.Length, content.ValueListSessionIds.Length);
                for (var i = 0; i < min; ++i) {
                    var valueListId = idCreator.GetValueListId(content.ValueLists[i]);
                    _valueListLockOwnerDic[valueListId] = GetLockOwner(content.ValueListSessionIds, content.ValueListUserIds, i);
                }
            }
            if (content.AddingValueListLockNos != null && content.AddingValueListSessionIds != null) {
                var min = Math.Min(content.AddingValueListLockNos.Length, content.AddingValueListSessionIds.Length);
                for (var i = 0; i < min; ++i) {
                    var lockNo = new EditLockNo(content.AddingValueListLockNos[i]);
                    _addingValueListLockOwnerDic[lockNo] = GetLockOwner(content.AddingValueListSessionIds, content.AddingValueListUserIds, i);
                }
            }
        }

        /// <summary>
        /// Takes a snapshot of every dictionary under the lock. Each dictionary is copied to one
        /// pair array before its keys and owners are pulled out, so entry i of the key, session and
        /// user arrays always belong together.
        /// </summary>
        public LockManagerContent GetContent() {
            lock (_lock) {
                var addingTableLockNoSessionIdPair = _addingTableLockOwnerDic.ToArray();
                var valueListIdSessionIdPair = _valueListLockOwnerDic.ToArray();
                var addingValueListLockNoSessionIdPair = _addingValueListLockOwnerDic.ToArray();

                var content = new LockManagerContent() {
                    LastLockNo = this._lastLockNo,
                    NoAndLocks = _lockInfoDic.Select(pair => pair.Value.GetServerContent(pair.Key)).ToArray(),
                    DbSessionId = GetSessionId(_dbLockOwner),
                    DbUserId = GetUserIdValue(_dbLockOwner),
                    Tables = _tableLockDic.Select(pair => pair.Value.GetContent(pair.Key)).ToArray(),
                    AddingTableLockNos = GetLockNos(addingTableLockNoSessionIdPair),
                    AddingTableSessionIds = GetSessionIds(addingTableLockNoSessionIdPair),
                    AddingTableUserIds = GetUserIds(addingTableLockNoSessionIdPair),
                    ValueLists = valueListIdSessionIdPair.Select(pair=>pair.Key.Value).ToArray(),
                    ValueListSessionIds = GetSessionIds(valueListIdSessionIdPair),
                    ValueListUserIds = GetUserIds(valueListIdSessionIdPair),
                    AddingValueListLockNos = GetLockNos(addingValueListLockNoSessionIdPair),
                    AddingValueListSessionIds = GetSessionIds(addingValueListLockNoSessionIdPair),
                    AddingValueListUserIds = GetUserIds(addingValueListLockNoSessionIdPair),
                };
                return content; 
            }
        }

        #region Lock

        /// <summary>
        /// A null userId is recorded as SpaceUserId.Empty, which the dump shows as a session-only
        /// owner.
        /// </summary>
        public LockResult Lock(LockInfo info, WebApiCommon.ShareSpace.UserControl.SpaceUserId? userId = null) {
            return this.LockInternal(info, userId ?? WebApiCommon.ShareSpace.UserControl.SpaceUserId.Empty);
        }

        /// <summary>
        /// All or nothing: if any existing owner touches what info asks for, nothing is recorded
        /// and the contending owners are returned. Owners are collected without regard to the
        /// requesting session, so overlap with the caller's own earlier lock also counts as
        /// contention.
        /// </summary>
        private LockResult LockInternal(LockInfo info, WebApiCommon.ShareSpace.UserControl.SpaceUserId userId) {
            lock (_lock) {
                var ownerDic = new Dictionary<long, LockOwner>();
                this.GetLockOwners(ownerDic, info);
                if (ownerDic.Count > 0) {
                    var result = LockResult.Contention(ownerDic.Values.ToArray());
                    return result;
                }

                // A number is only used up on success, so failed requests leave no gaps.
                var lockNo = new EditLockNo(++this._lastLockNo);
                RealLock(info, lockNo, userId);

                // Stored by reference. RealUnlock later walks this same info to remove the entries
                // RealLock added.
                _lockInfoDic[lockNo] = info;

                var success = LockResult.Success(lockNo);
                return success;
            }
        }

        public void Unlock(EditLockNo lockNo) {
            UnlockInternal(lockNo);
        }

        /// <summary>
        /// Unknown or already released numbers are ignored, so a second Unlock of the same number
        /// does nothing.
        /// </summary>
        private void UnlockInternal(EditLockNo lockNo) {
            lock (_lock) {
                if (_lockInfoDic.TryGetValue(lockNo, out var info) == false) {
                    return;
                }
                RealUnlock(info, lockNo);
                _lockInfoDic.Remove(lockNo);
            }
        }

        /// <summary>
        /// Releases every lock whose session is not in aliveSessionSet. Each such session id is
        /// returned once, even if it held several locks.
        /// </summary>
        public long[] UnlockDeadSessions(HashSet<long> aliveSessionSet) {
            var deadSessionSet = new HashSet<long>();
            lock (_lock) {
                var removeList = new List<EditLockNo>();
                foreach (var pair in _lockInfoDic) {
                    var lockNo = pair.Key;
                    var info = pair.Value;
                    if (!aliveSessionSet.Contains(info.SessionId)) {
                        this.RealUnlock(info, lockNo);
                        removeList.Add(lockNo);
                        deadSessionSet.Add(info.SessionId);
                    }
                }
                // Removal happens after the loop because a Dictionary cannot be changed while it
                // is being enumerated.
                foreach (var lockNo in removeList) {
                    _lockInfoDic.Remove(lockNo);
                }
            }
            return deadSessionSet.ToArray();
        }

        #endregion // Lock

        public void UnlockAll(long sessionId) {
            UnlockAllInternal(sessionId);
        }

        /// <summary>
        /// Releases all locks held by one session, using the same two-pass removal as the
        /// dead-session sweep.
        /// </summary>
        private void UnlockAllInternal(long sessionId) {
            lock (_lock) {
                var removeList = new List<EditLockNo>();
                foreach (var pair in _lockInfoDic) {
                    var lockNo = pair.Key;
                    var info = pair.Value;
                    if (info.SessionId == sessionId) {
                        this.RealUnlock(info, lockNo);
                        removeList.Add(lockNo);
                    }
                }
                foreach (var lockNo in removeList) {
                    _lockInfoDic.Remove(lockNo);
                }
            }
        }

        #region Util

        /// <summary>
        /// Collects into ownerDic every owner that blocks info. The database-wide owner blocks any
        /// request. A database-wide request is blocked by every recorded owner of any kind, while a
        /// narrower request meets only the owners of the tables, records and value lists it names.
        /// </summary>
        private void GetLockOwners(Dictionary<long, LockOwner> ownerDic, LockInfo info) {
            _dbLockOwner?.AddTo(ownerDic);
            if (info.IsDbAll) {
                AddLockOwnersTo(ownerDic, _addingTableLockOwnerDic.Values);
                AddLockOwnersTo(ownerDic, _addingValueListLockOwnerDic.Values);
                foreach (var tableLock in _tableLockDic.Values) {
                    tableLock.TableLockOwner?.AddTo(ownerDic);
                    AddAllSessionIdInTable(ownerDic, tableLock);
                }
                AddLockOwnersTo(ownerDic, _valueListLockOwnerDic.Values);
                return;
            }
            // A table id missing from _tableLockDic has no owners. RealLock keys empty table ids
            // in _addingTableLockOwnerDic instead, which only database-wide requests consult.
            foreach (var tableInfo in info.Tables) {
                if (_tableLockDic.TryGetValue(tableInfo.TableId, out var tableLock)) {
                    // A whole-table owner blocks any request on that table, whether whole or per
                    // record.
                    tableLock.TableLockOwner?.AddTo(ownerDic);
                    if (tableInfo.IsTableAll) {
                        AddAllSessionIdInTable(ownerDic, tableLock);
                        continue;
                    }
                    foreach (var recordId in tableInfo.RecordIds) {
                        // Empty record ids are skipped. Their entries are kept per lock number and
                        // only meet whole-table or database-wide requests.
                        if (recordId.IsEmpty) {
                            continue;
                        }
                        if (tableLock.TryGetValue(recordId, out var owner)) {
                            owner.AddTo(ownerDic);
                        }
                    }
                }
            }
            foreach (var valueListId in info.ValueListIds) {
                // The same holds for empty value list ids, which only a database-wide request can
                // meet.
                if (valueListId.IsEmpty) {
                    continue;
                }
                if (_valueListLockOwnerDic.TryGetValue(valueListId, out var owner)) {
                    owner.AddTo(ownerDic);
                }
            }
        }

        /// <summary>
        /// Adds the record owners and the empty-record owners of one table. The caller adds
        /// TableLockOwner itself.
        /// </summary>
        private static void AddAllSessionIdInTable(Dictionary<long, LockOwner> ownerDic, TableLock tableLock) {
            foreach (var owner in tableLock.Values) {
                owner.AddTo(ownerDic);
            }
            AddLockOwnersTo(ownerDic, tableLock.AddingRecordLockOwnerDic.Values);
        }

        private static void AddLockOwnersTo(Dictionary<long, LockOwner> ownerDic, IEnumerable<LockOwner> lockOwners) {
            foreach (var owner in lockOwners) {
                owner.AddTo(ownerDic);
            }
        }

        /// <summary>
        /// Records the owner of a granted request in every target dictionary it names. Entries for
        /// empty ids are keyed by lockNo and the rest by the target id. Assignment overwrites, so
        /// this runs only after LockInternal has found no contention.
        /// </summary>
        private void RealLock(LockInfo info, EditLockNo lockNo, WebApiCommon.ShareSpace.UserControl.SpaceUserId userId) {
            var owner = new LockOwner(info.SessionId, userId);
            if (info.IsDbAll) {
                this._dbLockOwner = owner;
            }
            foreach (var tableInfo in info.Tables) {
                if (tableInfo.TableId.IsEmpty) {
                    this._addingTableLockOwnerDic[lockNo] = owner;
                    continue;
                }

                // Creates the per-table entry the first time a table is locked.
                if (this._tableLockDic.TryGetValue(tableInfo.TableId, out var tableLock) == false) {
                    tableLock = new TableLock();
                    this._tableLockDic[tableInfo.TableId] = tableLock;
                }
                // A whole-table request still records any record ids it lists, below.
                if (tableInfo.IsTableAll) {
                    tableLock.TableLockOwner = owner;
                }
                foreach (var recordId in tableInfo.RecordIds) {
                    if (recordId.IsEmpty) {
                        tableLock.AddingRecordLockOwnerDic[lockNo] = owner;
                        continue;
                    }

                    tableLock[recordId] = owner;
                }
            }
            foreach (var valueListId in info.ValueListIds) {
                if (valueListId.IsEmpty) {
                    this._addingValueListLockOwnerDic[lockNo] = owner;
                    continue;
                }
                this._valueListLockOwnerDic[valueListId] = owner;
            }
        }

        /// <summary>
        /// Undoes RealLock for one stored request. Record and value-list entries are removed by id,
        /// and whole-table and database owners are cleared, without checking who currently holds
        /// them.
        /// </summary>
        private void RealUnlock(LockInfo info, EditLockNo lockNo) {
            if (info.IsDbAll) {
                this._dbLockOwner = null;
            }
            foreach (var tableInfo in info.Tables) {
                if (tableInfo.TableId.IsEmpty) {
                    this._addingTableLockOwnerDic.Remove(lockNo);
                    continue;
                }

                // Nothing was recorded for a table missing here, so there is nothing to remove.
                if (this._tableLockDic.TryGetValue(tableInfo.TableId, out var tableLock) == false) {
                    continue;
                }
                if (tableInfo.IsTableAll) {
                    tableLock.TableLockOwner = null;
                }
                foreach (var recordId in tableInfo.RecordIds) {
                    if (recordId.IsEmpty) {
                        tableLock.AddingRecordLockOwnerDic.Remove(lockNo);
                        continue;
                    }

                    tableLock.Remove(recordId);
                }
            }
            foreach (var valueListId in info.ValueListIds) {
                if (valueListId.IsEmpty) {
                    this._addingValueListLockOwnerDic.Remove(lockNo);
                    continue;
                }
                this._valueListLockOwnerDic.Remove(valueListId);
            }
        }

        /// <summary>
        /// Merges the locks named by lockNos into a temporary LockInfo for sessionId, skipping
        /// unknown numbers. It then asks whether that combined coverage includes necessaryInfo.
        /// </summary>
        public bool LockCheck(EditLockNo[] lockNos, LockInfo necessaryInfo, long sessionId) {
            lock (_lock) {
                var tempInfo = new LockInfo(sessionId);
                foreach (var lockNo in lockNos) {
                    if (this._lockInfoDic.TryGetValue(lockNo, out var info)) {
                        tempInfo.Add(info);
                    }
                }

                var isPass = tempInfo.LockCheck(necessaryInfo);
                return isPass;
            }
        }

        /// <summary>
        /// True while the lock number is granted and not yet released.
        /// </summary>
        public bool LockExists(EditLockNo lockNo) {
            lock (_lock) {
                return _lockInfoDic.ContainsKey(lockNo);
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void VerifyValueListSessionId(ValueListId valueListId, long sessionId) {
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private static void VerifyRecordSessionId(TableLock tableLock, RecordId recordId, long sessionId) {
        }

        /// <summary>
        /// Builds a readable listing of current owners: a DB line, then a Table section and a
        /// ValueList section, each printed only when it has entries. Nested lines are indented four
        /// spaces per level, e.g. a record owner is eight spaces, "RecordId:", the id and "&lt;s.5
        /// u.3&gt;".
        /// </summary>
        public string GetDumpString() {
            StringBuilder sb = new StringBuilder();
            lock (_lock) {
                if(_dbLockOwner != null) {
                    sb.AppendFormat("DB {0}\n",
                        GetStr(_dbLockOwner)
                        );
                }
                if(this._addingTableLockOwnerDic.Count > 0 || this._tableLockDic.Values.Any(tableLock=>tableLock.HasLock())) {
                    sb.AppendFormat("--- Table ---\n");
                    foreach (var pair in this._tableLockDic) {
                        var tableId = pair.Key;
                        var tableLock = pair.Value;
                        // Skips per-table entries that RealLock created but that have since
                        // emptied.
                        if (tableLock.HasLock() == false) {
                            continue;
                        }
                        sb.AppendFormat(Indent(1) + "TableId:{0} {1}\n",
                            tableId,
                            GetStr(tableLock.TableLockOwner)
                            );
                        foreach (var innerPair in tableLock) {
                            var recordId = innerPair.Key;
                            var owner = innerPair.Value;
                            sb.AppendFormat(Indent(2) + "RecordId:{0} {1}\n",
                                recordId,
                                GetStr(owner)
                                );
                        }
                        foreach (var innerPair in tableLock.AddingRecordLockOwnerDic) {
                            var lockNo = innerPair.Key;
                            var owner = innerPair.Value;
                            sb.AppendFormat(Indent(2) + "Add LockNo:{0} {1}\n",
                                GetStr(lockNo),
                                GetStr(owner)
                                );
                        }
                    }
                    foreach (var pair in this._addingTableLockOwnerDic) {
                        var lockNo = pair.Key;
                        var owner = pair.Value;
                        sb.AppendFormat(Indent(1) + "Add LockNo:{0} {1}\n",
                            GetStr(lockNo),
                            GetStr(owner)
                            );
                    }
                }
                if(this._addingValueListLockOwnerDic.Count > 0 || _valueListLockOwnerDic.Count > 0) {
                    sb.AppendFormat("--- ValueList ---\n");
                    foreach(var pair in _valueListLockOwnerDic) {
                        var valueListId = pair.Key;
                        var owner = pair.Value;
                        sb.AppendFormat(Indent(1) + "ValueListId:{0} {1}\n",
                            valueListId,
                            GetStr(owner)
                            );
                    }
                    foreach(var pair in _addingValueListLockOwnerDic) {
                        var lockNo = pair.Key;
                        var owner = pair.Value;
                        sb.AppendFormat(Indent(1) + "Add LockNo:{0} {1}\n",
                            GetStr(lockNo),
                            GetStr(owner)
                            );
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// This reads _lockInfoDic under _lock, like the other public readers. It
        /// returns null for an unknown number.
        /// </summary>
        public LockInfo GetLockInfo(EditLockNo lockNo) {
            lock (_lock) {
                _lockInfoDic.TryGetValue(lockNo, out var info);
                return info;
            }
        }

        /// <summary>
        /// Reads entry i of the parallel arrays; i must be inside sessionIds. A missing or too
        /// short userIds gives user id 0, e.g. userIds of length 2 with i = 2 yields user 0.
        /// </summary>
        private static LockOwner GetLockOwner(long[] sessionIds, int[] userIds, int i) {
            int userId = (i < (userIds?.Length ?? 0)) ? userIds[i] : 0;
            return GetLockOwner(sessionIds[i], userId);
        }

        /// <summary>
        /// Delegates to LockOwner.Get.
        /// </summary>
        private static LockOwner GetLockOwner(long sessionId, int userIdValue) {
            return LockOwner.Get(sessionId, userIdValue);
        }

        /// <summary>
        /// A null owner is written as session 0, and GetUserIdValue writes it as user 0.
        /// </summary>
        private static long GetSessionId(LockOwner lockOwner) {
            return lockOwner?.SessionId ?? 0L;
        }

        private static int GetUserIdValue(LockOwner lockOwner) {
            if (lockOwner == null) {
                return 0;
            }
            return lockOwner.UserId.Value;
        }

        private static long[] GetLockNos(KeyValuePair<EditLockNo, LockOwner>[] pairs) {
            return pairs.Select(pair => pair.Key.Number).ToArray();
        }

        private static long[] GetSessionIds<TKey>(KeyValuePair<TKey, LockOwner>[] pairs) {
            return pairs.Select(pair => pair.Value.SessionId).ToArray();
        }

        private static int[] GetUserIds<TKey>(KeyValuePair<TKey, LockOwner>[] pairs) {
            return pairs.Select(pair => pair.Value.UserId.Value).ToArray();
        }

        /// <summary>
        /// Four spaces per level, e.g. 2 gives eight spaces.
        /// </summary>
        private static string Indent(int n) {
            return string.Join("", Enumerable.Repeat("    ", n));
        }

        /// <summary>
        /// The lock number formats itself, given this manager.
        /// </summary>
        private string GetStr(EditLockNo lockNo) {
            return lockNo.GetNumberString(this);
        }

        /// <summary>
        /// Empty for no owner, "&lt;s.7&gt;" when the user is empty, otherwise "&lt;s.7 u.3&gt;".
        /// </summary>
        private static string GetStr(LockOwner lockOwner) {
            if (lockOwner == null) {
                return "";
            }
            if (lockOwner.UserId.IsEmpty) {
                return $"<s.{lockOwner.SessionId}>";
            }
            return $"<s.{lockOwner.SessionId} u.{lockOwner.UserId.Value}>";
        }

        private static string GetStr(long sessionId) {
            if (sessionId <= 0) {
                return "";
            }
            return $"<s.{sessionId}>";
        }

        #endregion

        /// <summary>
        /// Record-level owners of one table, keyed by record id. It also holds the whole-table
        /// owner and the owners of empty-record-id requests, keyed by lock number.
        /// </summary>
        private class TableLock : Dictionary<RecordId, LockOwner> {
            // AddingRecordId のロックオーナーを記録しておく。本当は、AddingRecordId を Id にして登録してしまえばいいのだが、
            // 他ユーザと記録内容が食い違ったときの調整にちょっと面倒くさいことになるので断念。
            public LockOwner TableLockOwner { get; set; } = null;
            /// <summary>
            /// True while any owner of any kind is recorded. The dump uses it to skip emptied
            /// tables.
            /// </summary>
            public bool HasLock() {
                if (TableLockOwner != null) {
                    return true;
                }
                if (this.Count > 0) {
                    return true;
                }
                if (this.AddingRecordLockOwnerDic.Count > 0) {
                    return true;
                }
                return false;
            }
            public Dictionary<EditLockNo, LockOwner> AddingRecordLockOwnerDic { get; } = new Dictionary<EditLockNo, LockOwner>();

            public TableLock() {
            }

            /// <summary>
            /// Restores one table from TableLockContent; a null content leaves it empty. Parallel
            /// arrays are cut to the shorter length, as in the manager constructor.
            /// </summary>
            public TableLock(TableLockContent content, IdCreator idCreator) {
                if (content == null) {
                    return;
                }

                this.TableLockOwner = LockOwner.Get(content.TableSessionId, content.TableUserId);
                {
                    if (content.Records != null && content.RecordSessionIds != null) {
                        var min = Math.Min(content.Records.Length, content.RecordSessionIds.Length);
                        for (var i = 0; i < min; ++i) {
                            // Record ids are built from the raw table number in the content.
                            var recordId = idCreator.GetRecordId(content.Table, content.Records[i]);
                            base[recordId] = GetLockOwner(content.RecordSessionIds, content.RecordUserIds, i);
                        }
                    }

                    if (content.AddingLockNos != null && content.AddingSessionIds != null) {
                        var min = Math.Min(content.AddingLockNos.Length, content.AddingSessionIds.Length);
                        for (var i = 0; i < min; ++i) {
                            var lockNo = new EditLockNo(content.AddingLockNos[i]);
                            this.AddingRecordLockOwnerDic[lockNo] = GetLockOwner(content.AddingSessionIds, content.AddingUserIds, i);
                        }
                    }
                }
            }

            /// <summary>
            /// Flattens this table into TableLockContent. Each dictionary is copied to one pair
            /// array first, so its key, session and user arrays line up by index.
            /// </summary>
            public TableLockContent GetContent(TableId tableId) {
                var recordIdOwnerPair = this.ToArray();
                var director = this.AddingRecordLockOwnerDic.ToArray();
                var content = new TableLockContent() {
                    Table = tableId.Value,
                    TableSessionId = GetSessionId(this.TableLockOwner),
                    TableUserId = GetUserIdValue(this.TableLockOwner),
                    Records = recordIdOwnerPair.Select(pair => pair.Key.Value).ToArray(),
                    RecordSessionIds = GetSessionIds(recordIdOwnerPair),
                    RecordUserIds = GetUserIds(recordIdOwnerPair),
                    AddingLockNos = GetLockNos(director),
                    AddingSessionIds = GetSessionIds(director),
                    AddingUserIds = GetUserIds(director),
                };
                return content;
            }
        }
    }

    /// <summary>
    /// A granted request as saved in LockManagerContent, with its lock number and session so it can
    /// be keyed and restored.
    /// </summary>
    public class LockInfoServerContent : LockInfoWebContent {
        public long LockNo { get; set; }
        public long SessionId { get; set; }
    }

    /// <summary>
    /// Flattened TableLock. Records, RecordSessionIds and RecordUserIds are parallel, and so are
    /// the three Adding arrays.
    /// </summary>
    public class TableLockContent {
        public int Table { get; set; }
        public long TableSessionId { get; set; }
        public int TableUserId;
        public int[] Records { get; set; }
        public long[] RecordSessionIds { get; set; }
        public int[] RecordUserIds;
        public long[] AddingLockNos { get; set; }
        public long[] AddingSessionIds { get; set; }
        public int[] AddingUserIds;
    }
}
