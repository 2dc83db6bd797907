using DataStructure.Impl;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UtilitiesLib.Basic;

namespace DataStructure {

    /// <summary>
    /// ITable の拡張メソッド集。
    /// </summary>
    public static class TableExtensions {

        // -----------
        // Table に**.
        // -----------
        /// <summary>
        /// Table がつながったかどうかを返します。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static bool IsBound(this ITable table) {
            // A table counts as bound only once it has a non-empty ID, so an ID value of zero
            // means unbound.
            return table.Id.IsEmpty == false;
        }

        /// <summary>
        /// 当該 Table の情報を取り出します。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static TableInfo GetInfo(this ITable table) {
            return new TableInfo(table);
        }

        // -------
        // Schema.
        // -------
        /// <summary>
        /// ImplSchema を返します。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        internal static IImplSchema GetImplSchema(this ITable table) {
            return table.Schema as IImplSchema;
        }

        /// <summary>
        /// スキーマ年齢を求めます。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static long GetSchemaAge(this ITable table) {
            return table.Schema.Age;
        }

        /// <summary>
        /// スキーマ年齢を求めます。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static long GetSchemaDynamicAge(this ITable table) {
            // Unlike GetSchemaAge, this asks the database-wide common state by table ID rather
            // than the schema object.
            return table.Db.GetDbCommon().GetSchemaDynamicAge(table.Id);
        }

        // -----------
        // RootBand**
        // -----------
        /// <summary>
        /// ルート バンドを返します。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static IBand GetRootBand(this ITable table) {
            return table.Schema.RootBand;
        }

        /// <summary>
        /// ルート バンド ID を返します。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static BandId GetRootBandId(this ITable table) {
            return GetRootBand(table).Id;
        }

        /// <summary>
        /// 指定された名前のバンドがあれば返します。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static IBand FindBand(this ITable table, string name) {
            // Returns the first band with that name, or null if none matches; names are compared
            // with ordinal string equality.
            return table.Schema.GetAllBands().FirstOrDefault(band => band.Name == name);
        }

        /// <summary>
        /// Table に Layer があるかどうかを返します。
        /// </summary>
        /// <returns></returns>
        public static bool HasLayer(this ITable table) {
            // The root band always counts as one, so more than one band ID means at least one
            // layer below the root.
            return table.Schema.GetAllBandIds().Length > 1;
        }

        /// <summary>
        /// ルート バンドからフィールド ID リストを返します。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static FieldId[] GetRootFieldIds(this ITable table) {
            IBand band = GetRootBand(table);
            return band.FieldIds;
        }

        /// <summary>
        /// ルート バンドのフィールド リストを返します。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static IField[] GetRootFields(this ITable table) {
            IBand band = GetRootBand(table);
            // Fields are returned in the band's FieldIds order.
            return band.FieldIds.Select(band.GetField).ToArray();
        }

        /// <summary>
        /// フィールドを返します。
        /// </summary>
        /// <param name="tableId"></param>
        /// <param name="fieldId"></param>
        public static IField GetRootField(this ITable table, FieldId fieldId) {
            return GetRootBand(table).GetField(fieldId);
        }

        /// <summary>
        /// 削除レコードであるかどうか判別します。
        /// </summary>
        /// <param name="table"></param>
        /// <param name="recordId"></param>
        /// <returns></returns>
        public static bool IsDeletedRecord(this ITable table, RecordId recordId) {
            return table.GetRecord(recordId).IsDeleted;
        }

        /// <summary>
        /// フィールドのリストを設定します。
        /// </summary>
        public static void SetRootFields(this ITable table, IList<IField> fields) {
            GetRootBand(table).SetFields(fields);
        }

        /// <summary>
        /// 指定した名前のフィールドを返します。
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static IField FindRootField(this ITable table, string name) {
            // Returns the first root field with that name, or null; only root-band fields are
            // searched.
            return GetRootFields(table).FirstOrDefault(field => (field.Name == name));
        }

        // --------
        // Fields.
        // --------
        /// <summary>
        /// フィールドを返します。
        /// </summary>
        /// <param name="tableId"></param>
        /// <param name="fieldId"></param>
        public static IField GetField(this ITable table, FieldId fieldId) {
            return table.Schema.GetField(fieldId);
        }

        // -------
        // Links.
        // -------
        /// <summary>
        /// リンク マネージャを返します。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        internal static LinkManager GetLinkManager(this ITable table) {
            // The cast assumes every ITable here also implements IImplTable; any other
            // implementation makes this throw a NullReferenceException.
            return (table as IImplTable).LinkManager;
        }

        /// <summary>
        /// ユニーク マネージャを返します。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        internal static UniqManager GetUniqManager(this ITable table) {
            return (table as IImplTable).UniqManager;
        }

        /// <summary>
        /// インデックス マネージャを返します。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        internal static RecordIndexManager GetRecordIndexManager(this ITable table) {
            LinkManager linkManager = GetLinkManager(table);
            return linkManager.RecordIndexManager;
        }

        /// <summary>
        /// Link が１つでもあれば true を返します。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static bool HasLink(this ITable table) {
            LinkManager linkManager = GetLinkManager(table);
            return linkManager.HasLink();
        }

        /// <summary>
        /// リンク先テーブルになっているフィールド ID リストを返します。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static FieldId[] GetLinkFieldIds(this ITable table) {
            LinkManager linkManager = GetLinkManager(table);
            return linkManager.GetLinkFieldIds();
        }

        /// <summary>
        /// 指定されたテーブル ID のリンクが含まれているフィールド ID リストを返します。
        /// </summary>
        /// <param name="table">リンク情報を保管しているテーブル</param>
        /// <param name="targetId">リンク先テーブル</param>
        /// <returns></returns>
        public static FieldId[] GetLinkFieldIds(this ITable table, TableId targetId) {
            LinkManager linkManager = GetLinkManager(table);
            return linkManager.GetLinkFieldIds(targetId);
        }

        /// <summary>
        /// リンク情報の年齢を求めます。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static long GetLinkAge(this ITable table) {
            return table.GetLinkManager().GetLinkAge();
        }

        /// <summary>
        /// リンク元情報の年齢を求めます。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static long GetLinkRefAge(this ITable table) {
            return table.GetLinkManager().GetLinkRefAge();
        }

        /// <summary>
        /// 参照している糸の個数が複数だった場合は、
        /// 「リンク参照 (フィールド名)」を返します。
        /// </summary>
        public static string GetLinkRefName(this ITable table, ITable refTable, IField refField) {
            // With at most one link from refTable, the plain table name is unambiguous, so no
            // field suffix is added.
            if (table.GetLinkRefDictionary().GetLinkCount(refTable.Id) <= 1) {
                return refTable.Name;
            }
            // A suffix is added only when refField is present and has a non-empty name; otherwise
            // this falls back to the bare table name.
            if (string.IsNullOrEmpty(refField?.Name) == false) {
                return refTable.Name + " (" + refField.Name + ")";
            }
            return refTable.Name;
        }

        /// <summary>
        /// テーブルへの Link を参照しているテーブル＆フィールドのディクショナリを返します。
        /// 該当テーブル無し時は空ディクショナリ。
        /// </summary>
        /// <returns></returns>
        public static SchemaLinkRefDictionary GetLinkRefDictionary(this ITable table) {
            return table.GetLinkManager().LinkRefDictionary;
        }

        /// <summary>
        /// テーブルへの Link を参照しているテーブル＆フィールド\で、指定条件を満たすものをのディクショナリを返します。
        /// 該当テーブル無し時は空ディクショナリ。
        /// </summary>
        /// <returns></returns>
        public static Dictionary<TableId, HashSet<FieldId>> GetLinkRefDictionary(this ITable table, Func<IField, bool> filterFunc) {
            var db = table.Db;
            var ret = new Dictionary<TableId, HashSet<FieldId>>();
            // Builds a new dictionary rather than filtering in place, so the shared
            // LinkRefDictionary is never modified.
            foreach (var kv in table.GetLinkManager().LinkRefDictionary) {
                var refTable = db.GetTable(kv.Key);
                foreach (var refKv in kv.Value) {
                    var fieldId = refKv.Key;
                    var field = refTable.GetField(fieldId);
                    // Fields rejected by the filter are skipped, and a table with no passing field
                    // gets no entry at all, so the result never holds empty sets.
                    var pass = filterFunc(field);
                    if (pass == false) {
                        continue;
                    }
                    if (ret.ContainsKey(refTable.Id) == false) {
                        ret[refTable.Id] = new HashSet<FieldId>();
                    }
                    ret[refTable.Id].Add(fieldId);
                }
            }
            return ret;
        }

        // --------
        // Unique.
        // --------
        /// <summary>
        /// ユニーク値から、レコード ID を逆変換します。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static RecordId GetRecordIdFromUniq(this ITable table, FieldId fieldId, object value) {
            IImplTable implTable = table as IImplTable;
            return implTable.UniqManager.GetRecordId(fieldId, value);
        }

        /// <summary>
        /// 指定フィールド、指定値から、レコード ID リストを取得します。
        /// </summary>
        /// <param name="table"></param>
        /// <param name="fieldId"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static RecordId[] GetRecordIdsFromIndex(this ITable table, FieldId fieldId, object value, bool sort = false) {
            var indexManger = table.GetRecordIndexManager();
            // The single value is wrapped in an array because the index manager looks up by a list
            // of key values.
            return indexManger.GetRecordIds(fieldId, new object[] { value }, sort);
        }

        /// <summary>
        /// 指定フィールドのユニーク値のリストを取得します。
        /// </summary>
        public static IEnumerable<object> GetUniqValues(this ITable table, FieldId fieldId) {
            IImplTable implTable = table as IImplTable;
            return implTable.UniqManager.GetUniqValues(fieldId);
        }

        /// <summary>
        /// 削除確認済のレコードだけ返します。無ければ null。
        /// </summary>
        public static T GetAvailableRecord<T>(this ITable table, RecordId recordId) where T : class, IRootRecord {
            // An empty ID short-circuits to null before any lookup.
            if (recordId.IsEmpty) {
                return null;
            }
            T record = table.GetRecord(recordId) as T;
            // The as-cast yields null when the record is not a T, so a mismatched type fails here
            // rather than returning null.
            if (record.IsDeleted) {
                return null;
            }
            return record;
        }

        /// <summary>
        /// RecordId リストからレコード リストを返します。
        /// 指定が無い場合は全レコードのリストを返します。
        /// </summary>
        /// <param name="table"></param>
        /// <param name="recordIds"></param>
        /// <returns></returns>
        public static IEnumerable<IRootRecord> GetRecords(this ITable table, IList<RecordId> recordIds) {
            if (recordIds == null) {
                // A null list means every record; the table itself is enumerated as the record
                // sequence.
                return table;
            }
            return recordIds.Select(table.GetRecord);
        }

        /// <summary>
        /// RecordId を id に持つ record 以降の record の id を一つづつ返す
        /// </summary>
        /// <param name="table"></param>
        /// <param name="startRecordId"></param>
        /// <returns></returns>
        public static IEnumerable<RecordId> GetRecordIds(this ITable table, RecordId startRecordId) {
            // Assumes the ID list is sorted ascending by Value; the first ID at or above the start
            // value begins the output.
            var recordIds = table.GetAllRecordIdList();
            var startIdValue = startRecordId.Value;

            // If no ID reaches the start value, index ends at Count and nothing is yielded. For
            // example, with IDs 2, 5, 9 and start 4, this yields 5 and 9.
            int index = 0;
            for (; index < recordIds.Count; index++) {
                if (startIdValue <= recordIds[index].Value) {
                    break;
                }
            }
            for (; index < recordIds.Count; index++) {
                yield return recordIds[index];
            }
        }

        /// <summary>
        /// RecordOrderNo を返します。
        /// </summary>
        public static int GetRecordOrderNo(this ITable table, RecordId recordId) {
            IImplTable implTable = table as IImplTable;
            return implTable.RecordOrder.GetOrderNo(recordId);
        }

        /// <summary>
        /// 名称項目のフィールド値の文字列を返します。
        /// 削除レコードなら空文字を返します。
        /// </summary>
        /// <param name="table"></param>
        /// <param name="recordId"></param>
        /// <returns></returns>
        public static string GetCaptionName(this ITable table, RecordId recordId) {
            var captionFieldId = table.Schema.CaptionFieldId;
            var rec = table.GetRecord(recordId);
            // Deleted records give an empty string instead of their last caption.
            if (rec.IsDeleted) {
                return string.Empty;
            }
            return rec.GetCellDisplayString(captionFieldId, true);
        }

        /// <summary>
        /// RecordId リストに対応する文字列ラベルの一覧を取得します
        /// </summary>
        public static IEnumerable<string> GetCaptionNames(this ITable table, IEnumerable<RecordId> recordIds) {
            // A deleted table yields no captions at all, not an empty string per ID.
            if (table.IsDeleted) {
                return ConstData.EmptyStrings;
            }
            var captionFieldId = table.Schema.CaptionFieldId;
            // The query is lazy: records are read only when the caller enumerates, and deleted
            // records are dropped, so the output can be shorter than the input.
            var results = recordIds
                .Select(id => new { id, record = table.GetRecord(id) })
                .Where(a => a.record.IsDeleted == false)
                .Select(a => a.record.GetCellDisplayString(captionFieldId, true));
            return results;
        }

        // -----
        // 終了.
        // -----
        /// <summary>
        /// DB が閉じていたら true。
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static bool IsDbClosed(this ITable table) {
            return table.Db.IsClosed;
        }

        // --------------
        // 内部メソッド.
        // --------------
        /// <summary>
        /// アクセス ロックをチェックします。
        /// </summary>
        /// <param name="table"></param>
        [Conditional("DEBUG")]
        internal static void VerifyAccessLock(this ITable table, bool isShared = true) {
            // Under DEBUG this only reads the bound state; the isShared argument is not used.
            table.IsBound();
        }

        /// <summary>
        /// フィールドのベリファイを行います。
        /// </summary>
        /// <param name="table"></param>
        /// <param name="field"></param>
        [Conditional("DEBUG")]
        internal static void VerifyAddingField(this ITable table, IField field) {
        }

        /// <summary>
        /// フィールドのベリファイを行います。
        /// </summary>
        /// <param name="table"></param>
        /// <param name="field"></param>
        [Conditional("DEBUG")]
        internal static void VerifyField(this ITable table, IField field) {
        }

        /// <summary>
        /// レコードのベリファイを行います。
        /// </summary>
        /// <param name="table"></param>
        /// <param name="field"></param>
        [Conditional("DEBUG")]
        internal static void VerifyAddingRecord(this ITable table, IRootRecord record) {
        }

        /// <summary>
        /// レコードのベリファイを行います。
        /// </summary>
        /// <param name="table"></param>
        /// <param name="field"></param>
        [Conditional("DEBUG")]
        internal static void VerifySettingRecord(this ITable table, IRootRecord record) {
        }

        /// <summary>
        /// レコードのベリファイを行います。
        /// </summary>
        /// <param name="table"></param>
        /// <param name="field"></param>
        [Conditional("DEBUG")]
        internal static void VerifyRecord(this ITable table, IRootRecord record) {
        }

        [Conditional("DEBUG")]
        internal static void VerifyStructure(this ITable table) {
            // Under DEBUG, touching every record makes a record that cannot be read fail here.
            foreach (var recordId in table.GetAllRecordIdList()) {
                table.GetRecord(recordId);
            }
        }
    }
}
