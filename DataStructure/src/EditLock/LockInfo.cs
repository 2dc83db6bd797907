/*
 * Describes a set of logical edit locks that a session holds or needs: the whole database, whole
 * tables or single records per table, and value lists. Per-table entries live in a dictionary
 * keyed by TableId, and value lists live in a set. The Create and Add helpers build these up, Add
 * merges another set in, and LockCheck decides whether the held locks cover a required set. It
 * converts to and from web and server content, and CheckTargetAge compares LockingAge against the
 * current ages of the database, tables, records and value lists.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DataStructure.Keys;
using UtilitiesLib;
using Schema = WebApiCommon;
using DataStructure.Util;

namespace DataStructure.EditLock
{
  public class LockInfo
  {
    #region プロパティ
    public long SessionId { get; }

    /// <summary>
    /// Only the IDatabase constructor sets this, from db.Age; the other constructors leave it at 0.
    /// </summary>
    public long LockingAge { get; }

    public bool IsDbAll { get; set; }

    /// <summary>
    /// The getter returns a new array of the dictionary values. Setting null clears the entries;
    /// otherwise the dictionary is rebuilt, and duplicate TableIds in the array make ToDictionary
    /// throw.
    /// </summary>
    public TableLockInfo[] Tables
    {
      get => _tableInfoDic.Values.ToArray();
      set
      {
        if (value == null)
        {
          _tableInfoDic.Clear();
        }
        else
        {
          _tableInfoDic = new Dictionary<TableId, TableLockInfo>(value.ToDictionary(info => info.TableId));
        }
      }
    }

    public ValueListId[] ValueListIds => _valueListIdSet.ToArray();

    #endregion

    #region フィールド

    /// <summary>
    /// This is not readonly because the Tables setter replaces it.
    /// </summary>
    private Dictionary<TableId, TableLockInfo> _tableInfoDic = new Dictionary<TableId, TableLockInfo>();

    private readonly HashSet<ValueListId> _valueListIdSet = new HashSet<ValueListId>();

    #endregion

    #region コンストラクタ
    public LockInfo(IDatabase db)
    {
      SessionId = db.SessionId;
      LockingAge = db.Age;
    }

    public LockInfo(long sessionId)
    {
      SessionId = sessionId;
    }

    /// <summary>
    /// Builds from received content and does not set LockingAge. Null Tables or ValueLists leave
    /// the empty defaults in place.
    /// </summary>
    public LockInfo(long sessionId, Schema.Db.LockInfoWebContent content, IdCreator idCreator)
    {
      SessionId = sessionId;
      IsDbAll = content.IsDbAll;
      if (content.Tables != null)
      {
        Tables = content.Tables.Select(tableContent => new TableLockInfo(tableContent, idCreator)).ToArray();
      }
      if (content.ValueLists != null)
      {
        _valueListIdSet = new HashSet<ValueListId>(content.ValueLists.Select(idCreator.GetValueListId));
      }
    }

    /// <summary>
    /// A LockInfoServerContent is passed as the web content, and its own SessionId is used.
    /// </summary>
    public LockInfo(LockInfoServerContent content, IdCreator idCreator)
      : this(content.SessionId, content, idCreator)
    {

    }
    #endregion

    /// <summary>
    /// Fills the given object in place and returns it, so GetServerContent can reuse it for the
    /// server form after setting LockNo and SessionId.
    /// </summary>
    public Schema.Db.LockInfoWebContent FillContent(Schema.Db.LockInfoWebContent webContent)
    {
      webContent.IsDbAll = IsDbAll;
      webContent.Tables = _tableInfoDic.Values.Select(info => info.GetWebContent()).ToArray();
      webContent.ValueLists = _valueListIdSet.Select(id => id.Value).ToArray();
      return webContent;
    }

    public LockInfoServerContent GetServerContent(EditLockNo editLockNo)
    {
      var serverContent = new LockInfoServerContent
      {
        LockNo = editLockNo.Number,
        SessionId = SessionId
      };
      FillContent(serverContent);
      return serverContent;
    }

    #region 操作ヘルパメソッド

    public static LockInfo CreateForDb(IDatabase db)
    {
      return new LockInfo(db)
      {
        IsDbAll = true
      };
    }

    public static LockInfo CreateForTable(IDatabase db, TableId tableId)
    {
      var info = new LockInfo(db)
      {
        Tables = new[]
        {
          new TableLockInfo
          {
            TableId = tableId,
            IsTableAll = true
          }
        }
      };
      return info;
    }

    /// <summary>
    /// 指定されたテーブル群を全体ロックする情報を作成します。
    /// </summary>
    /// <param name="db"></param>
    /// <param name="tableIds"></param>
    /// <returns></returns>
    public static LockInfo CreateForTables(IDatabase db, IEnumerable<TableId> tableIds)
    {
      return new LockInfo(db)
      {
        Tables = tableIds
          .Select(tableId => new TableLockInfo { TableId = tableId, IsTableAll = true })
          .ToArray()
      };
    }

    public static LockInfo CreateForValueList(IDatabase db, ValueListId valueListId)
    {
      var info = new LockInfo(db);
      info.AddValueList(valueListId);
      return info;
    }

    public static LockInfo CreateForValueLists(IDatabase db, IEnumerable<ValueListId> valueListIds)
    {
      var info = new LockInfo(db);
      info.AddValueLists(valueListIds);
      return info;
    }

    public static LockInfo CreateForRecord(IDatabase db, TableId tableId, RecordId recordId)
    {
      return CreateForRecords(db, tableId, new[] { recordId });
    }

    public static LockInfo CreateForRecords(IDatabase db, TableId tableId, IEnumerable<RecordId> recordIds)
    {
      var info = new LockInfo(db)
      {
        Tables = new[] { new TableLockInfo { TableId = tableId, RecordIds = recordIds.ToArray() } }
      };
      return info;
    }

    public void AddTable(TableId tableId)
    {
      AddTables(new[] { tableId });
    }

    public void AddTables(IEnumerable<TableId> tableIds)
    {
      foreach (var tableId in tableIds)
      {
        // An existing entry is widened to a whole-table lock, and its record list is dropped
        // because the whole table now covers it.
        if (_tableInfoDic.TryGetValue(tableId, out var tableInfo))
        {
          tableInfo.IsTableAll = true;
          tableInfo.RecordIds = null;
        }
        else
        {
          _tableInfoDic[tableId] = new TableLockInfo { TableId = tableId, IsTableAll = true };
        }
      }
    }

    public void AddValueList(ValueListId valueListId)
    {
      _valueListIdSet.Add(valueListId);
    }

    public void AddValueLists(IEnumerable<ValueListId> valueListIds)
    {
      _valueListIdSet.AddRange(valueListIds);
    }

    public void AddRecords(IEnumerable<TableIdAndRecordId> tableIdAndRecordIds)
    {
      foreach (var tableIdAndRecordId in tableIdAndRecordIds)
      {
        AddRecord(tableIdAndRecordId);
      }
    }

    public void AddRecord(TableIdAndRecordId tableIdAndRecordId)
    {
      var tableId = tableIdAndRecordId.TableId;
      var recordId = tableIdAndRecordId.RecordId;

      // A record lock on a table with no entry creates an entry holding just that record.
      if (_tableInfoDic.TryGetValue(tableId, out var tableInfo))
      {
        if (!tableInfo.IsTableAll)
        {
          tableInfo.AddRecordId(recordId);
        }
        // 既にテーブル全体がロックされている場合は不要
      }
      else
      {
        _tableInfoDic[tableId] = new TableLockInfo { TableId = tableId, RecordIds = new[] { recordId } };
      }
    }
    #endregion

    #region 論理ロックチェックメソッド
    /// <summary>
    /// Merges otherInfo into this one. Once IsDbAll becomes true the table entries are cleared, but
    /// the value lists are kept.
    /// </summary>
    public void Add(LockInfo otherInfo)
    {
      if (IsDbAll)
      {
        // 既にDB全体でロックされている場合は不要
        return;
      }
      if (otherInfo.IsDbAll)
      {
        // 自分が全体ロックチェックの時に追加分が全体ロックになれば、全体ロックになる
        IsDbAll = true;
        Tables = null;
        return;
      }

      // Existing tables merge through TableLockInfo.Add, while new tables get a fresh
      // TableLockInfo with otherInfo's values.
      foreach (var otherTableInfo in otherInfo.Tables)
      {
        var tableId = otherTableInfo.TableId;
        if (_tableInfoDic.TryGetValue(tableId, out var tableInfo))
        {
          tableInfo.Add(otherTableInfo);
        }
        else
        {
          _tableInfoDic[tableId] = new TableLockInfo
          {
            IsTableAll = otherTableInfo.IsTableAll,
            TableId = otherTableInfo.TableId,
            RecordIds = otherTableInfo.RecordIds
          };
        }
      }

      foreach (var valueListId in otherInfo.ValueListIds)
      {
        _valueListIdSet.Add(valueListId);
      }
    }

    /// <summary>
    /// Returns true only when this held set covers necessaryInfo: every needed table must have an
    /// entry that passes TableLockInfo.LockCheck, and every needed value list must be held. A
    /// necessaryInfo with no tables, no value lists and no IsDbAll returns true.
    /// </summary>
    public bool LockCheck(LockInfo necessaryInfo)
    {
      if (IsDbAll)
      {
        // 自分がDB全体ロックの情報なら、必ずロックされているためtrue
        return true;
      }
      if (necessaryInfo.IsDbAll)
      {
        // 自分がDB全体でロックされておらかつ必要情報がDB全体ロックの場合は、必ずロックされていないためfalse
        return false;
      }

      foreach (var necessaryTable in necessaryInfo.Tables)
      {
        if (_tableInfoDic.TryGetValue(necessaryTable.TableId, out var tableInfo))
        {
          if(!tableInfo.LockCheck(necessaryTable)) return false;
        }
        else
        {
          // 一つでも要求データが登録されていないテーブルならfalse
          return false;
        }
      }

      foreach (var valueListId in necessaryInfo.ValueListIds)
      {
        if (!_valueListIdSet.Contains(valueListId)) return false;
      }

      return true;
    }
    #endregion

    #region チェックメソッド
    /// <summary>
    /// Returns false as soon as a locked item is deleted or has an Age newer than LockingAge,
    /// meaning it changed after the lock was taken. For example, LockingAge 10 and a record Age 12
    /// gives false.
    /// </summary>
    public bool CheckTargetAge(IDatabase db)
    {
      //ロックされていなかったらfalseを返すべき
      if (IsDbAll)
      {
        //DB全体でロックされていなければ、falseとする
        if (LockingAge < db.Age) return false;
      }

      foreach (var tableLockInfo in _tableInfoDic.Values)
      {
        ITable table;
        var tableId = tableLockInfo.TableId;
        // Entries with an empty TableId are skipped entirely.
        if (!tableId.IsEmpty)
        {
          table = db.GetTable(tableLockInfo.TableId);
          if (tableLockInfo.IsTableAll)
          {
            //テーブル全体でロックされていなければ、falseとする
            if (table.IsDeleted || LockingAge < table.Age) return false;
          }
          foreach (var recordId in tableLockInfo.RecordIds)
          {
            // A schema change newer than the lock invalidates the record locks. This is checked
            // once per record, empty record ids included.
            if (LockingAge < table.Schema.Age)
            {
              return false;
            }

            // Empty record ids skip the record lookup.
            if (recordId.IsEmpty == false)
            {
              var record = table.GetRecord(recordId);
              if (record.IsDeleted || LockingAge < record.Age)
              {
                return false;
              }
            }
          }
        }
      }

      foreach (var valueListId in _valueListIdSet)
      {
        if (!valueListId.IsEmpty)
        {
          var valueList = db.GetValueList(valueListId);
          if (valueList.IsDeleted || LockingAge < valueList.Age)
          {
            return false;
          }
        }
      }

      return true;
    }
    #endregion

    /// <summary>
    /// Calls to this are kept only in builds that define DEBUG, and the body is empty.
    /// </summary>
    [Conditional("DEBUG")]
    internal void Verify()
    {
    }
  }
}
