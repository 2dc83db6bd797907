using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DataStructure;

namespace Main.FileExchange.Export
{
    /// <summary>
    /// レコードを、エクスポートする行（<see cref="ExportViewRecord"/>）に変換します。
    /// 出力するフィールドのうち一番下の階層のレコードごとに１行になり、上位の階層のフィールドは
    /// その親レコードの値を出力します。複数値は指定の個数の列に分けて出力します。
    /// </summary>
    public class Exporter
    {
        /// <summary>
        /// 出力する１項目（複数値なら複数の列）
        /// </summary>
        private class Column
        {
            /// <summary>
            /// The field whose value is written; for a link column it is the field in the linked
            /// table.
            /// </summary>
            public ExportFieldItem Item;
            /// <summary>リンク先のフィールドなら、そのリンクフィールド</summary>
            public ExportFieldItem LinkItem;
            /// <summary>出力する列の数</summary>
            public int Count = 1;
            /// <summary>すべての値を出力するので、レコードから列の数を数えるか</summary>
            public bool IsCounting;
        }

        /// <summary>
        /// Columns are in field order, each field before its own checked linked fields; output rows
        /// and the header follow this order.
        /// </summary>
        private readonly List<Column> _columns = new List<Column>();

        /// <summary>
        /// ルートから、出力する一番下の階層までのバンド
        /// </summary>
        private readonly IBand[] _bandPath;

        public Exporter(ExportSettingModel setting, ITable table, ExportFieldItem[] fieldItems)
        {
            foreach (var item in fieldItems)
            {
                // An item not output itself can still contribute columns through its checked
                // linked fields.
                if (item.Output) _columns.Add(CreateColumn(item, null, item.IsMultiValue));
                if (item.LinkFieldItems == null) continue;
                foreach (var linkFieldItem in item.LinkFieldItems.Where(i => i.Output))
                {
                    // Several linked records give several values even for a single-value field.
                    _columns.Add(CreateColumn(linkFieldItem, item, item.IsMultiValue || linkFieldItem.IsMultiValue));
                }
            }

            _bandPath = GetBandPath(table, fieldItems);
        }

        private static Column CreateColumn(ExportFieldItem item, ExportFieldItem linkItem, bool isMultiValue)
        {
            // MultiValueCount above 0 fixes the column count, below 0 means count from the data,
            // and 0 or a single-value field means one column; e.g. 3 gives 3 columns, -1 starts at
            // 1 and grows.
            var count = isMultiValue ? item.MultiValueCount : 0;
            return new Column
            {
                Item = item,
                LinkItem = linkItem,
                Count = count > 0 ? count : 1,
                IsCounting = count < 0,
            };
        }

        /// <summary>
        /// 出力するフィールドの中で一番深いバンドまでの、ルートからのバンドの並び。
        /// </summary>
        private static IBand[] GetBandPath(ITable table, IEnumerable<ExportFieldItem> fieldItems)
        {
            var schema = table.Schema;
            var deepest = schema.RootBand;
            var path = new List<IBand> { deepest };
            foreach (var item in fieldItems.Where(i => i.Band != null))
            {
                var bandPath = new List<IBand>();
                // Walks parent links up to a band with an empty ParentId; inserting at the front
                // keeps the root first.
                for (var band = item.Band; band != null; band = band.ParentId.IsEmpty ? null : schema.GetBand(band.ParentId))
                {
                    bandPath.Insert(0, band);
                }
                // Only a strictly longer path replaces the current one, so on equal depth the
                // first field's path wins and the root alone is the fallback.
                if (bandPath.Count > path.Count) path = bandPath;
            }
            return path.ToArray();
        }

        #region 複数値の列数

        /// <summary>
        /// すべての値を出力する複数値があれば、列の数を数える間の範囲を返します。なければ <see langword="null"/>。
        /// 範囲の中で、各レコードを <see cref="CalcurateMultiValueOutputCount"/> に渡して下さい。
        /// </summary>
        public IDisposable MultiValueOutputCountCalcurating()
        {
            // Null tells the caller there is nothing to count; the caller's using accepts it.
            if (!_columns.Any(column => column.IsCounting)) return null;
            return new CountingScope(this);
        }

        public void CalcurateMultiValueOutputCount(IRecord rootRecord)
        {
            foreach (var rowRecord in GetRowRecords(rootRecord))
            {
                foreach (var column in _columns.Where(c => c.IsCounting))
                {
                    // Counts only grow and never fall below the initial 1; e.g. records with 2, 5
                    // and 3 values leave 5 columns.
                    column.Count = Math.Max(column.Count, GetValues(rowRecord, column).Length);
                }
            }
        }

        private class CountingScope : IDisposable
        {
            private readonly Exporter _exporter;

            public CountingScope(Exporter exporter)
            {
                _exporter = exporter;
            }

            public void Dispose()
            {
                // The counts are fixed once counting ends, so a later pass does not grow them.
                foreach (var column in _exporter._columns) column.IsCounting = false;
            }
        }

        #endregion

        /// <summary>
        /// 項目名の行
        /// </summary>
        public ExportViewRecord GetLabelRecord()
        {
            var list = new List<string>();
            foreach (var column in _columns)
            {
                // A link column is labelled "linkField/field" to tell it apart from a same-named
                // field of the table itself.
                var name = column.LinkItem == null ? column.Item.DbField : $"{column.LinkItem.DbField}/{column.Item.DbField}";
                if (column.Count == 1)
                {
                    list.Add(name);
                    continue;
                }
                for (var i = 1; i <= column.Count; i++)
                {
                    list.Add($"{name}({i})");
                }
            }
            return new ExportViewRecord(list);
        }

        /// <summary>
        /// １つのルートレコードを、出力する行に変換します。下位の階層のレコードごとに１行です。
        /// </summary>
        public IEnumerable<ExportViewRecord> Convert(IRecord rootRecord)
        {
            // ToArray builds every row now, while the caller still holds the access lock.
            return GetRowRecords(rootRecord).Select(ConvertRow).ToArray();
        }

        private ExportViewRecord ConvertRow(IRecord rowRecord)
        {
            var list = new List<string>();
            foreach (var column in _columns)
            {
                var values = GetValues(rowRecord, column);
                for (var i = 0; i < column.Count; i++)
                {
                    // Missing values are padded with empty strings and extra values are dropped;
                    // e.g. Count 2 with values a, b, c writes a, b.
                    list.Add(i < values.Length ? values[i] : "");
                }
            }
            return new ExportViewRecord(list);
        }

        /// <summary>
        /// 行にするレコード。一番下の階層のレコードがなければ、あるところまでのレコードで１行にします。
        /// </summary>
        private IEnumerable<IRecord> GetRowRecords(IRecord rootRecord)
        {
            IEnumerable<IRecord> records = new[] { rootRecord };
            // Starts at 1 because index 0 is the root band, which rootRecord already belongs to.
            for (var i = 1; i < _bandPath.Length; i++)
            {
                var bandId = _bandPath[i].Id;
                // A record whose child table is null counts as having no children.
                var children = records.SelectMany(record => (IEnumerable<IRecord>)record.GetChildTable(bandId) ?? new IRecord[0]).ToArray();
                // The walk stops at the first level where no record has children, and rows are
                // made from the level above.
                if (children.Length == 0) break;
                records = children;
            }
            return records;
        }

        private string[] GetValues(IRecord rowRecord, Column column)
        {
            var fieldItem = column.LinkItem ?? column.Item;
            var record = FindRecord(rowRecord, fieldItem.Band);
            // A field on a band that is neither the row's band nor an ancestor of it gives an
            // empty cell.
            if (record == null) return new string[0];

            if (column.LinkItem == null)
            {
                return record.GetCellDisplayStrings(column.Item.FieldId) ?? new string[0];
            }

            // The values of the linked field over every linked record.
            var linkField = record.Band.GetField(column.LinkItem.FieldId);
            var linkTable = linkField.GetLinkTable();
            // A link field with no link table yields no values.
            if (linkTable == null) return new string[0];
            return linkTable.GetRecords(GetLinkRecordIds(record, linkField))
                .SelectMany(linkRecord => linkRecord.GetCellDisplayStrings(column.Item.FieldId) ?? new string[0])
                .ToArray();
        }

        private static IList<RecordId> GetLinkRecordIds(IRecord record, IField linkField)
        {
            var cell = record.GetCell(linkField.Id);
            switch (cell)
            {
                case RecordId recordId:
                    // An empty id means no linked record.
                    return recordId.IsEmpty ? new RecordId[0] : new[] { recordId };
                case IEnumerable values:
                    // Only RecordId elements are used; other elements are ignored.
                    return values.OfType<RecordId>().ToArray();
            }

            // A cell with no ids resolves links only for AutoLink fields, through their link info.
            if (linkField.DataType != DataType.AutoLink) return new RecordId[0];
            var linkInfo = linkField.LinkInfo;
            return record.GetRecordIdsForLink(linkInfo.SourceFieldId, linkInfo.LinkTableId, linkInfo.LinkFieldId);
        }

        /// <summary>
        /// 行のレコードか、その親から、<paramref name="band"/> のレコードを探します。
        /// </summary>
        private static IRecord FindRecord(IRecord rowRecord, IBand band)
        {
            // A null band means the field lies on the row record itself.
            if (band == null) return rowRecord;
            for (var record = rowRecord; record != null; record = record.GetParentRecord())
            {
                if (record.Band.Id == band.Id) return record;
            }
            return null;
        }
    }
}
