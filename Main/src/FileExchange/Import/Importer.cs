using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using DataStructure.EditLock;
using DataStructure.Util;

namespace Main.FileExchange.Import
{
    /// <summary>
    /// Reads a delimited file into records of a table as the import setting says: Import builds
    /// the new and updated records and the error list without changing the database, and
    /// CommitAsync (Importer.Commit.cs) writes them in one transaction under an edit lock.
    /// </summary>
    public partial class Importer
    {
        private readonly IDatabase _db;
        private readonly List<string> _errorMessages = new List<string>();
        private readonly List<IRootRecord> _addingRecords = new List<IRootRecord>();
        private readonly List<IRootRecord> _updatingRecords = new List<IRootRecord>();
        private ITable _table;

        /// <summary>
        /// The edit lock held from the commit on; empty when none is held.
        /// </summary>
        public EditLockNo EditLockNo { get; private set; } = EditLockNo.Empty;

        /// <summary>
        /// The records are built in <paramref name="db"/>'s tables.
        /// </summary>
        internal Importer(IDatabase db)
        {
            _db = db;
        }

        /// <summary>
        /// Returns null on success, or the message of why the file could not be read.
        /// </summary>
        public string Import(ImportSettingModel setting)
        {
            _errorMessages.Clear();
            _addingRecords.Clear();
            _updatingRecords.Clear();

            var fileReader = new TableFileReader();
            string errorDetail = null;
            switch (fileReader.Setup(setting.Path, setting.Format, setting.CharCode, ref errorDetail))
            {
                case TableFileReader.Result.FileNotFound:
                    return "ファイルが見つかりません：" + setting.Path;
                case TableFileReader.Result.Error:
                    return "ファイルを読み込めません：" + setting.Path + "\n" + errorDetail;
            }

            using (_db.BeginAccessLock())
            {
                _table = _db.GetTable(setting.GetTableId());
                var items = setting.Assignments
                    .Select(a => new CellItem(a.Key, _table.GetField(a.Value)))
                    .Where(item => item.Field != null)
                    .ToArray();
                var keyItems = items.Where(item => setting.KeyFieldIds.Contains(item.Field.Id)).ToArray();
                var finder = keyItems.Length == 0 ? null : new RecordFinder(_table, keyItems.Cast<RecordFinder.ICellItem>().ToArray());

                using (var reader = TableFileReader.OpenCsvReader(setting.Path, fileReader.ActualFormat, fileReader.ActualEncoding))
                {
                    var lineNo = 0;
                    while (reader.Read())
                    {
                        lineNo++;
                        if (lineNo == 1 && setting.FirstLineIsItemName)
                            continue;

                        var row = new Row(lineNo, reader.Context.Record);
                        ImportRow(row, items, finder);
                    }
                }
            }

            return null;
        }

        private void ImportRow(Row row, CellItem[] items, RecordFinder finder)
        {
            IRootRecord record = null;
            if (finder != null)
            {
                var recordId = finder.Find(row, out var multiHit);
                if (multiHit)
                    _errorMessages.Add($"{row.LineNo}行目：キーが一致するレコードが複数あります。最初のレコードを更新します。");
                if (!recordId.IsEmpty)
                {
                    record = _table.GetRecord(recordId).Edit();
                    // The assigned multi-value fields are filled from scratch.
                    foreach (var item in items.Where(i => i.Field.IsMultiValue))
                        record.SetCell(item.Field.Id, null);
                    _updatingRecords.Add(record);
                }
            }

            if (record == null)
            {
                record = _table.CreateRecord();
                _addingRecords.Add(record);
            }

            foreach (var item in items)
            {
                var text = row.GetText(item.Column);
                if (string.IsNullOrEmpty(text))
                    continue;

                var value = item.GetValue(row);
                if (value == null || !record.AddValueAuto(item.Field, value))
                    _errorMessages.Add($"{row.LineNo}行目：「{text}」は、フィールド「{item.Field.Name}」の値に出来ません。");
            }
        }

        public string[] GetErrorMessages()
        {
            return _errorMessages.ToArray();
        }

        /// <summary>
        /// Puts the built records into <paramref name="transaction"/>: new records are added,
        /// matched ones updated.
        /// </summary>
        internal void AddTo(ITransaction transaction)
        {
            foreach (var record in _addingRecords)
                transaction.AddingRecord(_table.Id, record);
            foreach (var record in _updatingRecords)
                transaction.UpdatingRecord(_table.Id, record);
        }

        /// <summary>
        /// One line of the file, the context RecordFinder reads key values from.
        /// </summary>
        private class Row
        {
            public int LineNo { get; }
            private readonly string[] _items;

            public Row(int lineNo, string[] items)
            {
                LineNo = lineNo;
                _items = items;
            }

            public string GetText(int column)
            {
                return column < _items.Length ? _items[column] : null;
            }
        }

        /// <summary>
        /// A column assigned to a field; turns the column's text into a cell value of the field.
        /// </summary>
        private class CellItem : RecordFinder.ICellItem
        {
            public int Column { get; }
            public IField Field { get; }

            public CellItem(int column, IField field)
            {
                Column = column;
                Field = field;
            }

            public object GetValue(object context, bool allowArray = false)
            {
                var text = ((Row)context).GetText(Column);
                if (string.IsNullOrEmpty(text))
                    return null;

                switch (Field.DataType)
                {
                    case DataType.ShortText:
                        // Stored as the grid stores it, e.g. a phone number without hyphens.
                        return Field.GetNormalizeShortText(text);
                    case DataType.LongText:
                        return text;
                    case DataType.Number:
                        return CellValueDefines.ParseToDouble(text, out var number, Field) ? number : (object)null;
                    case DataType.DateTime:
                        return DataUtility.Convert(text, out DateTime dateTime) ? dateTime : (object)null;
                    case DataType.Bool:
                        return bool.TryParse(text, out var b) ? b : (object)null;
                    default:
                        // Links and calculations are not filled from a file.
                        return null;
                }
            }
        }
    }
}
