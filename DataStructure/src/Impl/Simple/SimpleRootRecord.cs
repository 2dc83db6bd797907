/*
 * Top-level record that adds an id, an age, a deleted flag and editor info to SimpleRecord. It
 * also keeps a reverse-link index: for each linking table and field, the ids of records whose
 * TableLink points at this record. Edit returns a detached copy, and UpdateRootContents or
 * UpdateContents later moves the edited state back into the stored record. Delete first unsets
 * this record's links through the LinkManager, which calls UpdateLink to maintain the index on the
 * linked records, and then drops the data. Write and Read put a header of age, id and optional
 * editor values before the SimpleRecord payload.
 */
using DataStructure.Impl.RecordAccess;
using DataStructure.Keys;
using DataStructure.Serialization;
using DataStructure.Util;
using System.Collections.Generic;
using UtilitiesLib.IO;

namespace DataStructure.Impl.Simple
{
    internal class SimpleRootRecord : SimpleRecord, IImplRootRecord
    {
        /// <summary>
        /// Created lazily in SetLinkLef. Its arrays are replaced rather than modified, but the
        /// dictionary itself is modified in place, and copies made by Edit share the same instance.
        /// </summary>
        private LinkRefDictionary _linkRefDic;

        public long Age { get; private set; }

        public RecordId Id { get; private set; }

        public bool IsDeleted { get; private set; }

        public EditUser Editor { get; private set; }


        /// <summary>
        /// A null parent is passed because root records are not held by a child table.
        /// </summary>
        private SimpleRootRecord(SimpleRootRecord other) : base(other, null)
        {
            Age = other.Age;
            Id = other.Id;
            IsDeleted = other.IsDeleted;
            Editor = other.Editor;

            _linkRefDic = other._linkRefDic;
        }

        public SimpleRootRecord(SimpleBand band) : base(band)
        {
            // Stays default until SetId or Read assigns it.
            Id = default;
        }

        public void SetId(RecordId id)
        {
            Id = id;
        }

        public void SetAge(long age)
        {
            Age = age;
        }

        public void SetEditor(EditUser editUser)
        {
            Editor = editUser;
        }

        internal void SetEmpty()
        {
            // Unlike Delete, this leaves the age, the links and the data untouched.
            IsDeleted = true;
        }

        /// <summary>
        /// Repeated calls do nothing. The age is stamped first, and then the updater, when
        /// LinkManager returns one, unsets and applies this record's links while its cells are
        /// still present. Only after that are the data dropped.
        /// </summary>
        internal void Delete(long age)
        {
            if (IsDeleted) return;

            SetAge(age);

            var updater = LinkManager.CreateUpdater(UpdateLink, false);
            updater?.Unset(this);
            updater?.Apply(this);

            DeleteData();
            IsDeleted = true;
        }

        //
        // IRootRecord
        //

        public IRootRecord Edit()
        {
            // The copy keeps the id, age, editor and the same link dictionary; cells and child
            // tables are duplicated by the base copy constructor.
            return new SimpleRootRecord(this);
        }

        internal void UpdateRootContents(SimpleRootRecord newRecord)
        {
            // Id and the link dictionary are not taken from newRecord.
            Age = newRecord.Age;
            IsDeleted = newRecord.IsDeleted;
            Editor = newRecord.Editor;

            UpdateContentsReal(newRecord);
        }

        // 高速パス
        public void UpdateContents(IRootRecord newRecord)
        {
            // Swaps only the cells and child tables, leaving age, the deleted flag and the editor
            // unchanged. newRecord must be a SimpleRootRecord or the cast throws.
            UpdateContentsReal((SimpleRootRecord)newRecord);
        }

        /// <summary>
        /// An unknown field gives an empty array. TableLink returns the stored ids, AutoLink is
        /// computed by LinkManager from the field's LinkFieldId and SourceFieldId, and any other
        /// type or a missing entry gives an empty array.
        /// </summary>
        public IList<RecordId> GetLinkRefRecordIds(TableId tableId, FieldId fieldId, bool sort)
        {
            var db = RecordExtensions.GetDatabase(this);
            var table = db.GetTable(tableId);
            var field = table.GetField(fieldId);
            if (field == null) return RecordId.EmptyArray;

            if (field.DataType == DataType.TableLink)
            {
                if (_linkRefDic != null && _linkRefDic.TryGetValue(new TableIdAndFieldId(tableId, fieldId), out var recordIds))
                {
                    // Without sorting, the stored array itself is returned; with sorting, a clone
                    // is sorted so the stored order is kept.
                    if (!sort) return recordIds;

                    var sortedRecordIds = (RecordId[])recordIds.Clone();
                    RecordId.Sort(sortedRecordIds, table);
                    return sortedRecordIds;
                }
            }
            else if (field.DataType == DataType.AutoLink)
            {
                var localFieldId = field.LinkInfo.LinkFieldId;
                var foreignFieldId = field.LinkInfo.SourceFieldId;
                return LinkManager.FindAutoLinkedRecordIds(this, localFieldId, table, foreignFieldId, sort);
            }

            return RecordId.EmptyArray;
        }

        /// <summary>
        /// Callback for LinkManager.CreateUpdater. set and unset hold ids of target records in
        /// param.LinkTable. Each available target gets this record's id added or removed under
        /// param's TableId and FieldId, and targets that GetAvailableRecord does not return are
        /// skipped.
        /// </summary>
        internal static void UpdateLink(IRootRecord record, LinkManager.TableLinkParam param, HashSet<object> set, HashSet<object> unset)
        {
            var fieldId = param.FieldId;
            var tableId = param.TableId;
            var linkTable = param.LinkTable;

            foreach (RecordId recordId in set)
            {
                var linkRecord = linkTable.GetAvailableRecord<SimpleRootRecord>(recordId);
                linkRecord?.SetLinkLef(tableId, fieldId, record.Id);
            }
            foreach (RecordId recordId in unset)
            {
                var linkRecord = linkTable.GetAvailableRecord<SimpleRootRecord>(recordId);
                linkRecord?.ClearLinkLef(tableId, fieldId, record.Id);
            }
        }

        /// <summary>
        /// Appends the id only if it is absent. For example, if the key holds [5, 9], adding 7
        /// gives a new array [5, 9, 7], and adding 9 changes nothing.
        /// </summary>
        private void SetLinkLef(TableId tableId, FieldId fieldId, RecordId recordId)
        {
            if (_linkRefDic == null) _linkRefDic = new LinkRefDictionary();
            var key = new TableIdAndFieldId(tableId, fieldId);
            if (!_linkRefDic.TryGetValue(key, out var recordIds))
            {
                _linkRefDic[key] = new[] { recordId };
                return;
            }

            var index = System.Array.FindIndex(recordIds, id => id == recordId);
            if (index >= 0) return;

            var newRecordIds = new RecordId[recordIds.Length + 1];
            System.Array.Copy(recordIds, newRecordIds, recordIds.Length);
            newRecordIds[recordIds.Length] = recordId;
            _linkRefDic[key] = newRecordIds;
        }

        /// <summary>
        /// For example, removing 9 from [5, 9, 7] gives [5, 7]. Removing the only id deletes the
        /// key, and an id that is not present changes nothing.
        /// </summary>
        private void ClearLinkLef(TableId tableId, FieldId fieldId, RecordId recordId)
        {
            if (_linkRefDic == null) return;

            var key = new TableIdAndFieldId(tableId, fieldId);
            if (!_linkRefDic.TryGetValue(key, out var recordIds)) return;
            var index = System.Array.FindIndex(recordIds, id => id == recordId);
            if (index < 0) return;

            if (recordIds.Length == 1)
            {
                _linkRefDic.Remove(key);
                return;
            }

            var list = new List<RecordId>(recordIds);
            list.RemoveAt(index);
            _linkRefDic[key] = list.ToArray();
        }

        //
        // internal
        //
        internal void Write(BinaryEncoder encoder, RecordSerializingContext recordContext, SimpleFileFormatOption option)
        {
            // The layout is the age as a long and the id as an int, then four editor values when
            // HasUserControl is set (zeros when Editor is null), then the cell data.
            encoder.WriteLong(Age);
            encoder.WriteInt(Id.Value);
            
            if (option.HasUserControl)
            {
                encoder.WriteInt(Editor?.CreationUserId.Value ?? 0);
                encoder.WriteLong(Editor?.CreationUtcTicks ?? 0L);
                encoder.WriteInt(Editor?.LastUpdateUserId.Value ?? 0);
                encoder.WriteLong(Editor?.LastUpdateUtcTicks ?? 0L);
            }

            WriteData(encoder, recordContext);
        }
        internal void Read(BinaryEncoder encoder, RecordSerializingContext recordContext, SimpleFileFormatOption option, DbCommon common)
        {
            // Read follows the order of Write and validates each value: age 0 or more, id 1 or
            // more, editor values 0 or more.
            Age = encoder.ReadLong(age => age >= 0);
            Id = GetRecordId(encoder.ReadInt(id => id >= 1));
            if (option.HasUserControl)
            {
                // The editor values are always consumed when HasUserControl is set, which keeps
                // the stream aligned. They become Editor only when common.HasEditorValue accepts
                // this age.
                var editUser = new EditUserContent()
                {
                    Cu = encoder.ReadInt(id => id >= 0),
                    Ct = encoder.ReadLong(t => t >= 0),
                    Lu = encoder.ReadInt(id => id >= 0),
                    Lt = encoder.ReadLong(t => t >= 0)
                };

                if (common.HasEditorValue(Age))
                    Editor = EditUser.GetEditUser(editUser);
            }

            ReadData(encoder, recordContext);
        }

        private RecordId GetRecordId(int index)
        {
            return new RecordId(index);
        }

        //
        // debug
        //

        public override string ToString()
        {
            return new { Age, Id, Band, FirstCell = GetFirstCell() }.ToString();
        }

    }
}
