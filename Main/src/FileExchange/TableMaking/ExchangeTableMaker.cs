using System.Collections.Generic;
using System.Linq;
using CommonData;
using DataStructure;

namespace Main.FileExchange.TableMaking
{
    /// <summary>
    /// Makes a new table from an exchange table (a CSV file or an Excel range): row 0 gives the
    /// field names, each column's type and format are guessed by the exchange table, and the
    /// other rows become the table's records (AddRecords, once the fields are settled). The table
    /// is not added to the database here.
    /// </summary>
    public static class ExchangeTableMaker
    {
        /// <summary>
        /// Call under the database access lock.
        /// </summary>
        public static ITable CreateTable(IDatabase db, IExchangeTable exchangeTable, string tableName)
        {
            var table = db.CreateTable();
            table.Name = tableName;

            var fields = CreateFields(table, exchangeTable);
            table.GetRootBand().SetFields(fields);

            // The first field that can be indexed becomes the caption.
            var captionField = fields.FirstOrDefault(field => !field.IsMultiValue && field.DataType.CanMakeIndex()) ?? fields.FirstOrDefault();
            if (captionField != null)
                table.Schema.CaptionFieldId = captionField.Id;

            return table;
        }

        /// <summary>
        /// Adds the rows after the header as records, each value read as its column's field type
        /// (the types may have been changed since CreateTable). Call under the database access
        /// lock.
        /// </summary>
        public static void AddRecords(ITable table, IExchangeTable exchangeTable)
        {
            var fields = table.GetRootFields();
            for (var row = 1; row < exchangeTable.RowCount; row++)
            {
                exchangeTable.CurrentRow = row;
                var record = table.CreateRecord();
                for (var col = 0; col < fields.Length && col < exchangeTable.ColumnCount; col++)
                {
                    exchangeTable.CurrentColumn = col;
                    var value = GetCellValue(exchangeTable, fields[col]);
                    if (value != null)
                        record.SetValueAuto(fields[col].Id, value);
                }
                table.AddRecord(record);
            }
        }

        /// <summary>
        /// The labels of the fields made from the exchange table, for the confirm window.
        /// </summary>
        public static FieldLabelData[] GetFieldLabels(ITable table)
        {
            var captionFieldId = table.Schema.CaptionFieldId;
            return table.GetRootFields()
                .Select(field => new FieldLabelData
                {
                    Name = field.Name,
                    DataType = field.DataFormat == DataFormat.None
                        ? NameAttribute.GetName(field.DataType)
                        : $"{NameAttribute.GetName(field.DataType)} ({field.GetFormatDescription()})",
                    IsCaption = field.Id == captionFieldId,
                })
                .ToArray();
        }

        private static IList<IField> CreateFields(ITable table, IExchangeTable exchangeTable)
        {
            var fields = new List<IField>();
            var names = new HashSet<string>();
            exchangeTable.CurrentRow = 0;
            for (var col = 0; col < exchangeTable.ColumnCount; col++)
            {
                exchangeTable.CurrentColumn = col;
                var field = table.CreateField();
                field.Name = GetNewName(names, exchangeTable.GetCellString()?.Trim(), col);
                exchangeTable.SetupField(field);
                fields.Add(field);
            }
            return fields;
        }

        /// <summary>
        /// An empty header gives "フィールドN" (N is the column number), and a name already used
        /// gets " (2)", " (3)" and so on, since field names must be unique.
        /// </summary>
        private static string GetNewName(HashSet<string> names, string header, int col)
        {
            var baseName = string.IsNullOrEmpty(header) ? $"フィールド{col + 1}" : header;
            var name = baseName;
            for (var i = 2; names.Contains(name); i++)
                name = $"{baseName} ({i})";
            names.Add(name);
            return name;
        }

        private static object GetCellValue(IExchangeTable exchangeTable, IField field)
        {
            switch (field.DataType)
            {
                case DataType.Number:
                    return exchangeTable.GetCellDouble(field);
                case DataType.DateTime:
                    return exchangeTable.GetCellDateTime();
                default:
                    var text = exchangeTable.GetCellString();
                    return string.IsNullOrEmpty(text) ? null : text;
            }
        }
    }
}
