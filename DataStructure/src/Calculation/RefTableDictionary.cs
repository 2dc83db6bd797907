/*
 * Assigns each field that a table's link references point to a numbered short name ("1", "2", ...)
 * and lets callers look up the pair by short name or the short name by table and field id.
 * RefTableDictionary rebuilds every map from scratch on each Update. Each short name maps to a
 * RefTableAndField, which renders one table and field pair as input text (its short name), display
 * text, or save text (the table id text followed by the field id text). An invalid pair renders as
 * "###" and throws when asked for linked record ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataStructure.Calculation
{
    public class RefTableAndField
    {
        private readonly ITable _table;
        private readonly IField _field;
        private readonly RefTableDictionary _refTableDictionary;
        private readonly string _error;

        public ITable Table => _table;
        public IField Field => _field;
        public bool IsValid => _error == null;

        public RefTableAndField(ITable table, IField field, RefTableDictionary refTableDictionary, string error = null)
        {
            _table = table;
            _field = field;
            _refTableDictionary = refTableDictionary;

            // A deleted table or a null field overrides any error that was passed in. The table
            // itself must not be null, since IsDeleted is read from it.
            if (_table.IsDeleted || _field == null)
            {
                error = "関連テーブルが無効です。";
            }

            _error = error;
        }

        public BandPosition GetBandPosition(ISchema editingSchema)
        {
            if (!IsValid)
            {
                return null;
            }

            BandId bandId = _field.Band.Id;
            // If the table is the one being edited, the band is looked up in editingSchema instead
            // of the table's own schema, so the band position reflects the schema being edited.
            IBand newBand = (_table == editingSchema?.Table ? editingSchema : _table.Schema).GetBand(bandId);
            return new BandPosition(_table, newBand);
        }

        public string GetText(ExpressionFormat format)
        {
            if (!IsValid)
            {
                return "###";
            }

            switch (format)
            {
                case ExpressionFormat.Input:
                    // A pair that is no longer in the dictionary's short-name map renders as
                    // "###".
                    return _refTableDictionary.GetShortName(_table.Id, _field.Id) ?? "###";
                
                case ExpressionFormat.Display:
                    return CalculationUtility.GetRefTableDisplayName(_table, _field);

                case ExpressionFormat.Save:
                    return _table.Id.Text + _field.Id.Text;

                default:
                    throw new ArgumentOutOfRangeException(nameof(format), format, null);
            }
        }

        public IList<RecordId> GetLinkRefRecordIds(IRootRecord rootRecord)
        {
            if (_error != null)
            {
                // An invalid pair cannot be followed at run time, so the stored error message
                // becomes a RefItem runtime error.
                throw CalculationHelper.RuntimeError(CalculationException.ErrorType.RefItem, _error);
            }

            return rootRecord.GetLinkRefRecordIds(_table.Id, _field.Id, true);

        }

    }

    /// <summary>
    /// どのテーブルのどのフィールドを参照するかを管理するクラス。
    /// 式では短縮名を使い名前変更に対応する。
    /// 将来的な式の保存/復元では連携テーブルIDと連携したテーブルのフィールドIDと
    /// して保存/復元して命名変更に備える。
    /// </summary>
    public class RefTableDictionary
    {
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public ITable LinkedTable { get; }

        private readonly Dictionary<string, RefTableAndField> _refTableAndFieldDic = new Dictionary<string, RefTableAndField>();
        private readonly Dictionary<string, string> _shortNameDic = new Dictionary<string, string>();
        private readonly List<string> _shortNameList = new List<string>();

        public RefTableDictionary(ITable linkedTable)
        {
            LinkedTable = linkedTable;
            // Calling Update here means the maps are filled as soon as the object exists.
            Update();
        }

        public void Update(IField[] selfLinkFields = null)
        {
            ITable linkedTable = LinkedTable;
            IDatabase db = linkedTable.Db;

            ClearItems();

            SchemaLinkRefDictionary linkRefDic = linkedTable.GetLinkRefDictionary();
            List<ITable> tableList = linkRefDic.Keys.Select(db.GetTable).ToList();

            // When self-link fields are given, the linked table itself is added even if the link
            // dictionary has no entry for it.
            if (selfLinkFields != null && !tableList.Contains(linkedTable))
            {
                tableList.Add(linkedTable);
            }
            // Tables are ordered by name, and AddItems orders fields by name, so the short-name
            // numbering is stable for the same tables and fields.
            ITable[] tables = tableList.OrderBy(t => t.Name).ToArray();

            foreach (ITable table in tables)
            {
                // テーブルが自分自身かつ自己LNKがあれば別処理
                if (table == linkedTable && selfLinkFields != null)
                {
                    // 自己LNKの各フィールドをRefTableAndFieldに追加する
                    AddItems(linkedTable, selfLinkFields);
                    continue;
                }

                // The keys of each table's link entries are field ids. GetField can yield null,
                // and that entry still takes a number.
                IEnumerable<IField> fields = linkRefDic[table.Id].Select(pair => table.GetField(pair.Key));
                AddItems(table, fields);
            }
        }

        private void AddItems(ITable table, IEnumerable<IField> fields)
        {
            foreach (IField field in fields.OrderBy(f => f?.Name))
            {
                AddItem(table, field);
            }
        }

        private void AddItem(ITable table, IField field)
        {
            // The short name is the 1-based position in the list, so the first item is "1" and the
            // third is "3". The numbering only holds because ClearItems empties the list first.
            string shortName = string.Format("{0}", _shortNameList.Count + 1);
            _shortNameList.Add(shortName);

            // A null field gets a short name and an invalid RefTableAndField, but no reverse
            // entry, so GetShortName cannot find it.
            if (field != null)
            {
                string idText = GetIdText(table.Id, field.Id);
                _shortNameDic[idText] = shortName;
            }
            _refTableAndFieldDic[shortName] = new RefTableAndField(table, field, this);
        }

        private void ClearItems()
        {
            _refTableAndFieldDic.Clear();
            _shortNameDic.Clear();
            _shortNameList.Clear();
        }

        public string[] GetShortNames()
        {
            return _shortNameList.ToArray();
        }

        public RefTableAndField GetRefTableAndField(string shortName)
        {
            // An unknown short name returns null.
            _refTableAndFieldDic.TryGetValue(shortName, out RefTableAndField refTableAndField);

            return refTableAndField;
        }

        public string GetShortName(TableId tableId, FieldId fieldId)
        {
            string idText = GetIdText(tableId, fieldId);
            _shortNameDic.TryGetValue(idText, out string shortName);
            return shortName;
        }

        /// <summary>
        /// Uses the same concatenation as the Save text format.
        /// </summary>
        private static string GetIdText(TableId tableId, FieldId fieldId)
        {
            return tableId.Text + fieldId.Text;
        }
    }
}
