/*
 * Holds one table's records in a list indexed by record id, with slot 0 taken by a shared empty
 * record, and owns the table's schema, link manager and uniqueness manager. Records are added by
 * id through SetRecord or AddRecord, and DeleteRecord nulls their slot. Live records are
 * enumerated in the stored record order when one exists. Ages only rise, and schema ages also
 * reach the database. Records are saved to and loaded from a binary file named after the table id,
 * with a fixed header whose order SaveRecords and LoadRecords must share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UtilitiesLib.IO;
using DataStructure.Impl.RecordAccess;
using DataStructure.Serialization;
using DataStructure.Storing;
using DataStructure.Filter;
using DataStructure.Conversion;
using DataStructure.RecordOrdering;
using UtilitiesLib;
using System.Diagnostics;

namespace DataStructure.Impl.Simple
{
   /// <summary>
   /// テーブルを表すクラス
   /// </summary>
   internal class SimpleTable : IImplTable
   {
      private const int FirstVersion = 1;
      private const int UserControlSupportVersion = 2; // UserControl対応により、レコードの構造が拡張された。

      /// <summary>
      /// Files are always written at the newest version; LoadRecords accepts any version from
      /// BinaryFormatVersionMin to BinaryFormatVersionMax.
      /// </summary>
      private const int DefaultFormatVersion = UserControlSupportVersion; // ここからバンドにUserControl追加対応により、フォーマットが拡張された。

      private const int BinaryFormatVersionMin = FirstVersion;
      private const int BinaryFormatVersionMax = UserControlSupportVersion;
      // ここにくるごとに、上を変更すること

      private readonly SimpleDatabase _db;
      private readonly SimpleSchema _schema;
      /// <summary>
      /// Index equals RecordId.Value; slot 0 holds _emptyRecord and deleted records leave null
      /// slots.
      /// </summary>
      private readonly List<SimpleRootRecord> _recordList = new List<SimpleRootRecord>();
      private RecordOrder _recordOrder = new RecordOrder();
      private readonly SimpleRootRecord _emptyRecord;

      internal SimpleSchema RealSchema { get { return _schema; } }

      #region IImplTable interface
      public long Age { get; private set; }
      public long InfoAge { get; private set; }

      public TableId Id { get; private set; }
      public string Name { get; set; }
      public ISchema Schema { get { return _schema; } }
      public IDatabase Db { get { return _db; } }

      public RecordOrder RecordOrder { get { return _recordOrder; } set { _recordOrder = value; } }

      /// <summary>
      /// テーブルが削除済みかどうか
      /// </summary>
      public bool IsDeleted { get; private set; }
      #endregion

      #region init
      /// <summary>
      /// The schema comes from schemaContent if given, else from content.Schema. It is built before
      /// the empty record, because that record needs the schema's root band. The stored InfoAge
      /// must not exceed the stored Age.
      /// </summary>
      public SimpleTable(SimpleDatabase database,
                         TableSchemaContent content = null, SchemaContent schemaContent = null)
      {
         _db = database;
         SchemaContent sContent = schemaContent ?? (content != null ? content.Schema : null);
         _schema = (SimpleSchema)CreateSchema(sContent);
         Id = content != null
              ? new TableId(content.Id)
              : new TableId();
         _emptyRecord = CreateEmptyRecord();
         _linkManager = new LinkManager(this);
         _uniqManager = new UniqManager(this);

         if (content != null)
         {
            Name = content.Name;
            InfoAge = content.InfoAge;
            Age = content.Age;
            SerializingException.Check(InfoAge <= Age, "table の age が矛盾。");
         }

         InitializeRecords();
      }

      /// <summary>
      /// Pads the record list up to the header's next record id so that records assigned later by
      /// id fit in it.
      /// </summary>
      public SimpleTable(SimpleDatabase database, TableHeaderContent content)
         : this(database, content.TableSchema)
      {
         UpdateRecordListLength(content.NextRecordId);
      }

      public IImplSchema CreateSchema(SchemaContent content)
      {
         return new SimpleSchema(this, content);
      }

      private SimpleRootRecord CreateEmptyRecord()
      {
         var result = NewRootRecordReal();
         result.SetEmpty();
         return result;
      }

      /// <summary>
      /// Skips null slots and records marked deleted.
      /// </summary>
      private void ProcessAllRecords(Action<SimpleRootRecord> action)
      {
         foreach (var record in _recordList.Where(record => record != null && !record.IsDeleted))
         {
            action.Invoke(record);
         }
      }

      /// <summary>
      /// レコードリストを初期化。リスト部に対応するクリア
      /// </summary>
      private void InitializeRecords(long age = 0)
      {
         ProcessAllRecords(record => record.Delete(age));
         _recordList.Clear();
         _recordList.Add(_emptyRecord);
      }

      #endregion

      /// <summary>
      /// Ages only rise: with Age 5, SetAge(3) leaves 5 and SetAge(8) gives 8.
      /// </summary>
      internal void SetAge(long age)
      {
         if (Age < age)
            Age = age;
      }

      [Conditional("DEBUG")]
      private void VerifyAge(long age) // ゆるゆるチェック
      {
         if (DebugSetting.SuppressVerifyEdit)
            return;
      }

      internal void SetAgeId(long age, TableId tableId)
      {
         SetAge(age);
         Id = tableId;
      }

      [Conditional("DEBUG")]
      private void DebugSetupRecordIds(TableId tableId)
      {
         foreach (var record in _recordList)
         {
            if (record==null)
               continue;
            var recordId = record.Id;
            record.SetId(recordId);
         }
      }

      /// <summary>
      /// Raising InfoAge also raises Age, which keeps InfoAge &lt;= Age as the constructor
      /// requires.
      /// </summary>
      internal void SetInfoAge(long age)
      {
         if (InfoAge < age)
            InfoAge = age;
         SetAge(age);
      }

      /// <summary>
      /// Called from SimpleSchema.SetAge, so a schema change raises both the table age and the
      /// database's schema age.
      /// </summary>
      internal void UpdateSchemaAge(long schemaAge)
      {
         SetAge(schemaAge); // 年齢は一緒
         _db.UpdateSchemaAge(schemaAge);
      }

      /// <summary>
      /// データベースにテーブルが正式に追加された直後に呼び出される。
      /// </summary>
      internal void Registered()
      {
         _schema.FixReference();
         RenewUniqValuesForRecords();
         _linkManager.UpdateLinkDefinitions();
         SetLinksForRecords();
         _db.UpdateSchemaAge(_schema.Age); // こちらは、_schemaが変更されている場合は変更になっている。
      }

      /// <summary>
      /// Keeps the Table object but leaves it empty. Records are deleted at the given age, the
      /// schema is cut back to its root band, and uniqueness and link indexes are cleared.
      /// </summary>
      internal void Delete(long age)
      {
         IsDeleted = true;
         Name = ""; // 削除するので、空になるはず。表示も抑制する場合は、判断するのでこの位置にはこない。
         InitializeRecords(age);
         _schema.Clear(age);
         _uniqManager.Clear();
         _linkManager.RecordIndexManager.ClearIndex();
         _linkManager.UpdateLinkDefinitions();
         SetAge(age);
      }

      /// <summary>
      /// A null updater means there are no table links to apply; otherwise each live record is set
      /// and applied in turn.
      /// </summary>
      internal void SetLinksForRecords()
      {
         var updater = _linkManager.CreateUpdater(SimpleRootRecord.UpdateLink, tableLinkOnly: true);
         if (updater == null)
            return;
         ProcessAllRecords(record =>
                           {
                              updater.Set(record);
                              updater.Apply(record);
                           });
      }

      /// <summary>
      /// The reverse of SetLinksForRecords: each live record's links are unset, then applied.
      /// </summary>
      internal void ClearLinksForRecords()
      {
         var updater = _linkManager.CreateUpdater(SimpleRootRecord.UpdateLink, tableLinkOnly: true);
         if (updater == null)
            return;
         ProcessAllRecords(record =>
                        {
                           updater.Unset(record);
                           updater.Apply(record);
                        });
      }

      #region uniq

      /// <summary> DB の Open 時・変更時に呼び出しされ、 UniqManager の AddValue で再構築する。</summary>
      internal void RenewUniqValuesForRecords()
      {
         // Values are re-added only when Renew reports that rebuilding is needed.
         if (_uniqManager.Renew())
         {
            ProcessAllRecords(record => _uniqManager.AddValues(record));
         }
      }
      #endregion

      #region ITable interface

      #region band/field定義
      public IBand CreateBand()
      {
         return new SimpleBand(this);
      }

      public IField CreateField()
      {
         return new SimpleField(this);
      }
      #endregion

      internal void UpdateSchema(SimpleSchema newSchema)
      {
         _schema.UpdateFrom(newSchema);
      }


      #endregion

      #region IRecordSource membership

      public int GetRecordCount()
      {
         return _recordList.Count(r => r != null && !r.IsDeleted);
      }

      /// <summary>
      /// 並べ替えを適用したアクセス可能なIDリスト
      /// </summary>
      public IList<RecordId> GetAllRecordIdList()
      {
         return GetAliveRecordEnumerable().Select(r => r.Id).ToArray();
      }

      public IEnumerator<IRootRecord> GetEnumerator()
      {
         return GetAliveRecordEnumerable().Cast<IRootRecord>().GetEnumerator();
      }

      /// <summary>
      /// Without order info, records come in id order. With it, the ordered ids come first,
      /// skipping ids out of range or dead, then every id above MaxOrderedId. For example, order
      /// [3,1] and 6 slots yield 3, 1, 4, 5; id 2 is not yielded.
      /// </summary>
      private IEnumerable<SimpleRootRecord> GetAliveRecordEnumerable()
      {
         var recordOrder = RecordOrder;
         if (recordOrder.HasOrderInfo)
         {
            var count = _recordList.Count;
            foreach (var recordId in recordOrder.OrderedIds)
            {
               if (recordId < count)
               {
                  var record =_recordList[recordId];
                  if (record != null && !record.IsDeleted)
                     yield return record;
               }
            }
            for (int id = recordOrder.MaxOrderedId + 1; id < count; ++id)
            {
               var record = _recordList[id];
               if (record != null && !record.IsDeleted)
                  yield return record;
            }
         }
         else
         {
            foreach (var record in _recordList)
            {
               if (record != null && !record.IsDeleted)
                  yield return record;
            }
         }
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return GetEnumerator();
      }

      /// <summary>
      /// The next id is the list length, for example 5 when slots 0 to 4 exist, because ids are
      /// never reused.
      /// </summary>
      public RecordId GetNextRecordId()
      {
         return new RecordId(_recordList.Count);
      }

      /// <summary>
      /// Never returns null: an out-of-range id, id 0 or a deleted slot all give the shared empty
      /// record.
      /// </summary>
      public IRootRecord GetRecord(RecordId recordId)
      {
         var index = recordId.Value;
         var record = index > 0 && index < _recordList.Count ? _recordList[index] : null;
         return record ?? _emptyRecord;
      }

      /// <summary>
      /// Builds a record on the root band with initial values but does not add it to the table.
      /// </summary>
      public IRootRecord CreateRecord()
      {
         var record = NewRecord();
         record.SetInitialValues();
         return record;
      }

      public IImplRootRecord NewRecord()
      {
         return NewRootRecordReal();
      }

      private SimpleRootRecord NewRootRecordReal()
      {
         return new SimpleRootRecord(_schema.RealRootBand);
      }

      /// <summary>
      /// Puts the record straight into its id's slot without link or uniqueness updates. The slot
      /// must already exist, which LoadRecords ensures by padding the list first.
      /// </summary>
      public void AssignDeserializedRecord(IImplRootRecord rootRecord)
      {
         var record = rootRecord as SimpleRootRecord;
         SerializingException.Check(record != null, "SimpleRootRecordでない。");
         var recordId = record.Id;
         var recordIndex = recordId.Value;
         SerializingException.Check(recordIndex >= 0 && recordIndex < _recordList.Count, "record index 不正。");
         _recordList[recordIndex] = record;
      }

      /// <summary>
      /// For a new id the record is stored and its links set. For an existing id the old links are
      /// unset and the contents are copied into the old instance, so references to it stay valid,
      /// then links are set again. Returns whether the id already existed.
      /// </summary>
      internal bool SetRecord(SimpleRootRecord record)
      {
         var recordIndex = record.Id.Value;

         UpdateRecordListLength(recordIndex+1);
         var oldRecord = _recordList[recordIndex];
         var updater = _linkManager.CreateUpdater(SimpleRootRecord.UpdateLink, false);
         var existed = false;
         if (oldRecord == null)
         {
            _recordList[recordIndex] = record;
            if (updater != null)
               updater.Set(record);
            if (updater != null)
               updater.Apply(record);
         }
         else
         {
            if (updater != null)
               updater.Unset(oldRecord);
            oldRecord.UpdateRootContents(record);
            if (updater != null)
               updater.Set(oldRecord);
            if (updater != null)
               updater.Apply(record);
            existed = true;
         }
         SetAge(record.Age);
         return existed;
      }

      private void UpdateRecordListLength(int length)
      {
         var diff = length - _recordList.Count;
         if (diff > 0)
         {
            _recordList.AddRange(Enumerable.Repeat((SimpleRootRecord)null, diff));
         }
      }

      /// <summary>
      /// The slot is nulled after Delete, so the id is not reused and GetRecord returns the empty
      /// record for it.
      /// </summary>
      internal void DeleteRecord(RecordId recordId, long age)
      {
         if (recordId.IsEmpty)
            return;

         var index = recordId.Value;
         var targetRecord = _recordList[index];
         if (targetRecord == null)
            return; // 離れtめるはず。でも、不在を許容しておく。

         targetRecord.Delete(age);

         _recordList[index] = null; // lose;

         SetAge(targetRecord.Age);
      }

      /// <summary>
      /// Ignored while bound; otherwise the record gets the next id and is appended.
      /// </summary>
      public void AddRecord(IRootRecord record)
      {
         if (this.IsBound()) // 本バインド中でないことの確認
            return;

         var realRecord = record as SimpleRootRecord;
         var recordId = GetNextRecordId();
         realRecord.SetId(recordId);
         _recordList.Add(realRecord);
      }

      /// <summary>
      /// Each live record is rebuilt on the new schema's root band. Without updateAction its
      /// contents are replaced in place; with one, the converted record is passed on and the source
      /// is left as it was.
      /// </summary>
      internal void ConvertRecords(SimpleSchema oldSchema, SimpleSchema newSchema, Action<IRootRecord> updateAction = null)
      {
         var converter = new ConverterManager(oldSchema, newSchema);
         foreach (var srcRecord in _recordList)
         {
            if (srcRecord == null || srcRecord.IsDeleted)
               continue;

            var dstRecord = new SimpleRootRecord(newSchema.RealRootBand);
            dstRecord.ConvertFrom(srcRecord, converter);
            if (updateAction == null)
               srcRecord.UpdateContentsReal(dstRecord);
            else
               updateAction.Invoke(dstRecord);
         }
      }

      /// <summary>
      /// Converts a record of any table into this table's schema; the result is not added to the
      /// table.
      /// </summary>
      public IRootRecord ConvertRecord(IRootRecord otherRootRecord)
      {
         var srcRecord = otherRootRecord as SimpleRootRecord;
         var converter = new ConverterManager(otherRootRecord.GetTable().Schema, Schema);
         var dstRecord = new SimpleRootRecord(RealSchema.RealRootBand);
         dstRecord.ConvertFrom(srcRecord, converter);
         return dstRecord;
      }
      #endregion

      /// <summary>
      /// 有効レコードをフィルタリング。
      /// </summary>
      public IList<RecordId> FilterRecords(FilterConditionGroup conditionGroup, bool noFilterIsAll)
      {
         var result = new List<RecordId>();
         if (conditionGroup == null)
            return noFilterIsAll ? GetAllRecordIdList() : result;

         var func = conditionGroup.GetFilterFunc();
         if (func == null)
            return noFilterIsAll ? GetAllRecordIdList() : result;

         foreach (var record in GetAliveRecordEnumerable())
         {
            try
            {
               if (func((IRootRecord)record))
                  result.Add(record.Id);
            }
            catch (Exception)
            {
            }
         }
         return result;
      }

      #region Record IO

      /// <summary>
      /// Header order: version, schema age, list length, root band id, live record count, type
      /// flag, optional order ids, then the live records in enumeration order. LoadRecords reads
      /// the same fields in the same order.
      /// </summary>
      internal void SaveRecords(PhaseWriter phaseWriter, SimpleFileFormatOption option)
      {
         var fileName = GetRecordsFileName();
         using (var dataWriter = phaseWriter.BeginWrite(fileName, DefaultFormatVersion, true))
         {
            var binEncoder = dataWriter.BinaryEncoder;
            var context = new RecordSerializingContext(binEncoder, _db);

            // テーブル・スキーマ等
            binEncoder.DumpWriter = phaseWriter.DumpWriter;
            context.SetConverter(binEncoder);
            binEncoder.WriteInt(DefaultFormatVersion);
            binEncoder.WriteLong(this.GetSchemaAge());
            binEncoder.WriteInt(_recordList .Count);
            binEncoder.WriteInt(this.GetRootBandId().Value);
            binEncoder.WriteInt(GetRecordCount());
            binEncoder.WriteInt(option.TypeFlag);
            if (option.HasRecordOrder)
            {
               var orderIds = RecordOrder.OrderedIds;
               binEncoder.WriteInt(orderIds.Length);
               foreach (var recordId in orderIds)
               {
                  binEncoder.WriteInt(recordId );
               }
            }

            foreach (var rootRecord in GetAliveRecordEnumerable())
            {
               rootRecord.Write(binEncoder, context, option);
            }

            dataWriter.Complete();
         }
      }

      /// <summary>
      /// Returns null when no file exists. Otherwise it checks the version, schema age and root
      /// band id against this table and pads the list to the stored length. It reads the type flag
      /// only from version 2 on, then places each record by its id.
      /// </summary>
      internal SimpleFileFormatOption LoadRecords(DataStore dataStore, DbCommon common)
      {
         var fileName = GetRecordsFileName();
         using (var dataReader = dataStore.BeginRead(fileName, DefaultFormatVersion))
         {
            if (dataReader == null) // 無は0件ということ。このケースあり（途中でデータを削除したとき）
               return null;

            var binEncoder = dataReader.BinaryEncoder;
            var context = new RecordSerializingContext(binEncoder, _db);

            // テーブル
            binEncoder.DumpWriter = dataStore.DumpWriter;
            context.SetConverter(binEncoder);
            var formatVersion = binEncoder.ReadInt();
            SerializingException.Check((BinaryFormatVersionMin <= formatVersion) && (formatVersion <= BinaryFormatVersionMax),
                                       string.Format("BinaryFormatVersion 不正: {0}", formatVersion));
            binEncoder.CheckLong(this.GetSchemaAge(), "schema age 不正。");
            var recordListLength = binEncoder.ReadInt(len => len >= 0);
            UpdateRecordListLength(recordListLength);

            // Schema
            var rootBand = (SimpleBand)RealSchema.RealRootBand;
            var schemaRootBandIndex = rootBand.Id.Value;
            binEncoder.CheckInt(schemaRootBandIndex, "root band 不正。");
            var recordCount = binEncoder.ReadInt(count => count >= 0);

            var format = new SimpleFileFormatOption(
                                formatVersion >= UserControlSupportVersion
                                ? binEncoder.ReadInt()
                                : 0 // ユーザーコントロールの追加前は 0
                                );

            if (format.HasRecordOrder)
            {
               var orderCount = binEncoder.ReadInt(count => count >= 0);
               // The capacity is capped by the list length, so a large stored count cannot force a
               // large allocation up front.
               var recordIdList = new List<RecordId>(Math.Min(orderCount, recordListLength));
               for (var i = 0; i < orderCount; i++)
               {
                  var shortRecordId = binEncoder.ReadInt();
                  // Order entries are stored in short form and combined with this table's id to
                  // rebuild full record ids.
                  recordIdList.Add(RecordId.Get(Id.Value, shortRecordId));
               }
               RecordOrder = new RecordOrder(recordIdList.ToArray());
            }

            for (int i = 0; i < recordCount; i++)
            {
               var record = new SimpleRootRecord(rootBand);
               record.Read(binEncoder, context, format, common);
               AssignDeserializedRecord(record);
            }

            dataReader.Complete();
            return format;
         }
      }

      #endregion

      #region LinkManager

      private readonly LinkManager _linkManager;
      #endregion

      #region UniqManager

      private readonly UniqManager _uniqManager;
      #endregion

      /// <summary>
      /// <see cref="CSVExporter"/>で使用
      /// </summary>
      public LinkManager LinkManager { get { return _linkManager; } }
      public UniqManager UniqManager { get { return _uniqManager; } }

      /// <summary>
      /// For example, a table id of 7 gives "t7".
      /// </summary>
      private string GetRecordsFileName()
      {
         return "t" + Id.Value.ToString();
      }
      public override string ToString()
      {
         return new { Age, Id, Name }.ToString();
      }
   }
}
