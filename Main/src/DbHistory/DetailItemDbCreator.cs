/*
 * Builds a nested list of labelled entries that describes database content for a history view:
 * value lists, record order, auto-number next values, table definitions, records and deletions.
 * Each public method opens a named layer with Layer(...) in a using block and adds name/value rows
 * with Add, sometimes with a DetailText holding long content. Rows added inside the block belong
 * to that layer. Table definitions and records are walked recursively, with bands and child tables
 * becoming nested layers. Fields and bands that DbPermissions reports as not visible are skipped.
 */
using DataStructure;
using DataStructure.AutoNumber;
using DataStructure.Calculation;
using DataStructure.Permissions;
using DataStructure.RecordOrdering;
using System.Collections.Generic;
using System.Linq;
using UiSupporting;
using CommonData;
using UtilitiesLib.Basic;
using Main.FieldDefinition;

namespace Main.DbHistory
{
    internal class DetailItemDbCreator : AbstractDetailItemCreator, IDetailItemDbCreator
    {
        public DetailItemDbCreator(DbHistoryModelManager modelManager, DbPermissionsHolder dbPermissions)
            : base(modelManager, dbPermissions)
        {
        }

        public void AddItem(ValueListData listData)
        {
            var layerName = listData.Name + "値リスト";
            using (Layer(layerName, listData.Name))
            {
                Add("名前", listData.Name);
                Add("データ型", listData.DataType);
                var values = listData.Values;
                // OfType<object>() drops null elements, so the detail text lists only non-null
                // values, one per line. The count on the row comes from values.Length and still
                // includes nulls. For example, {1, null, 3} shows a count of 3 but a detail text
                // of "1\n3".
                var detailText = CreateDetailText("値リスト", string.Join("\n", values.OfType<object>().Select(o => string.Format("{0}", o))));
                Add("値", string.Format("{0} 個", values.Length), detailText);
            }
        }

        public void AddItemRecordOrder(ITable table, RecordOrderContent content)
        {
            var layerName = table.Name + "テーブル";
            using (Layer(layerName, ""))
            {
                Add("レコード順序", content.GetOrderTypeName());
            }
        }

        public void AddItemAutoNumberInfo(ITable table, AutoNumberProvidedContent autoNumber)
        {
            // Returning before Layer is called means no layer is opened for a missing table or an
            // empty id.
            if (table == null || table.Id.IsEmpty)
                return;
            var layerName = "オートナンバー (次の値)";
            using (Layer(layerName, table.Name))
            {
                var autoNumberInfo = autoNumber.GetAutoNumberInfo();
                // This return is inside the using block, so the layer is already open and is
                // closed with no rows. The info map is keyed by the table's id value, and each
                // entry holds that table's auto-number data.
                if (autoNumberInfo == null || !autoNumberInfo.TryGetValue(table.Id.Value, out var array))
                    return;
                foreach (var autoNumberData in array)
                {
                    var fieldId = autoNumberData.GetFieldId(table);
                    var field = table.GetField(fieldId);
                    // A field id that the table cannot resolve still produces a row, under a
                    // placeholder name.
                    var fieldName = field != null ? field.Name : "(フィールド名不明)";
                    Add(fieldName, string.Format("{0}", autoNumberData.Data.NextNumber));
                }
            }
        }

        public void AddItemTableInfo(string tableName)
        {
            var layerName = "テーブル";
            using (Layer(layerName, ""))
            {
                Add("名前", tableName);
            }
        }

        public void AddItemDeletingTable(int tableValue, int[] recordValues, string[] recordNames)
        {
            // The table name is resolved from the raw int value through a TableId, so the layer
            // title names the table being deleted.
            var tableId = IdCreator.GetTableId(tableValue);
            var tableName = ContentProcessor.GetTableName(tableId);

            var layerName = tableName + "テーブル削除";
            using (Layer(layerName, ""))
            {
                var detailText = new DbHistoryViewModel.DetailText
                {
                    Label = "レコード",
                    Text = string.Join("\n", recordNames)
                };
                // The row's count and the detail list both come from recordNames, with one name
                // per line in the detail text.
                Add("レコード", recordNames.Length.ToCommaString() + " 件", detailText);
            }
        }

        public void AddItemDeletingRecord(int tableValue, int recordValue, string recordName)
        {
            var tableId = IdCreator.GetTableId(tableValue);
            var tableName = ContentProcessor.GetTableName(tableId);

            var layerName = tableName + "レコード削除";
            using (Layer(layerName, ""))
            {
                Add("レコード名", recordName);
            }
        }

        public void AddItemDeletingValueList(int valueListValue)
        {
            var valueListName = ContentProcessor.GetValueListName(valueListValue);
            var layerName = valueListName + "値リスト削除";
            using (Layer(layerName, ""))
            {
                Add("値リスト名", valueListName);
            }
        }

        public void AddItem(ISchema schema)
        {
            var table = schema.Table;
            var refTable = new RefTableDictionary(table);
            // The edited schema and a RefTableDictionary of the table are wrapped in a
            // DefViewSchema so its band tree can be walked.
            var viewSchema = new DefViewSchema(schema.Edit(), refTable);
            var layerName = table.Name + "テーブル定義";
            using (Layer(layerName, table.Name))
            {
                // The caption field id is passed down the recursion so the caption marker can be
                // applied to a field in any band.
                AddItem((DefViewBand)viewSchema.RootViewBand, schema.CaptionFieldId);
            }
        }

        /// <summary>
        /// Adds this band's visible fields first, then each visible child band as a nested layer,
        /// recursing with the same table id and caption field.
        /// </summary>
        private void AddItem(DefViewBand viewBand, FieldId captionFieldId)
        {
            var tableId = viewBand.ViewSchema.Table.Id;
            foreach (DefViewField field in viewBand.FieldCollection)
            {
                var dataField = field.Field;
                if (DbPermissions.IsFieldVisible(tableId, dataField.Id))
                {
                    var dataType = NameAttribute.GetName(dataField.DataType);
                    // A null label or memo adds nothing when concatenated. For example, the
                    // caption field with description "x" gives "<代表> " + type name + " (x)".
                    var captionLabel = dataField.Id == captionFieldId ? "<代表> " : null;
                    var memo = field.Description;
                    var memoString = string.IsNullOrEmpty(memo) ? null : " (" + memo + ")";
                    Add(field.Name, captionLabel + dataType + memoString);
                }
            }

            foreach (DefViewBand childBand in viewBand.Nodes)
            {
                if (DbPermissions.IsBandVisible(tableId, childBand.Band.Id))
                {
                    // The count is taken from the child band's whole FieldCollection, so it can be
                    // larger than the number of rows shown after hidden fields are skipped.
                    var fieldCount = childBand.FieldCollection.Count;
                    var childName = childBand.Name;
                    var layerName = childName;
                    using (Layer(layerName, string.Format("{0} フィールド", fieldCount)))
                    {
                        AddItem(childBand, captionFieldId);
                    }
                }
            }
        }

        public void AddItem(IRootRecord rootRecord)
        {
            var table = rootRecord.GetTable();
            var layerName = table.Name + "レコード";
            using (Layer(layerName, rootRecord.GetCaptionName()))
            {
                // The root table's id is used for every permission check, including those in
                // nested child tables and records.
                AddItem((IRecord)rootRecord, table.Id);
            }
        }

        private void AddItem(IRecord record, TableId tableId)
        {
            var fields = record.Band.GetFields();
            foreach (var field in fields)
            {
                if (!DbPermissions.IsFieldVisible(tableId, field.Id))
                    continue;
                // Calculated fields get no row. GetCellsString applies the same filter, so
                // captions and rows list the same fields.
                if (field.IsCalculated())
                    continue;

                var valueStr = GetValueString(record, field);
                // GetDetailText returns null for single-value fields, so only multi-value fields
                // carry a detail text.
                var detailText = GetDetailText(field, record);
                Add(field.Name, valueStr, detailText);
            }

            var childBandIds = record.Band.ChildIds;
            foreach (var childBandId in childBandIds)
            {
                if (!DbPermissions.IsBandVisible(tableId, childBandId))
                    continue;

                var childTable = record.GetChildTable(childBandId);
                // A child band without a child table on this record is skipped, and no layer is
                // opened for it.
                if (childTable == null)
                    continue;

                var childRecordCount = childTable.GetRecordCount();
                var childName = childTable.Band.Name;
                // The child table's layer caption gives its row count. The records are then added
                // as numbered sub-layers.
                using (Layer(childName, string.Format("{0} 行", childRecordCount)))
                {
                    AddItem(childTable, tableId);
                }
            }
        }

        private string GetValueString(IRecord record, IField field, bool onlyFirstElement = false, string multiValueDelimiter = null)
        {
            // Table-link cells hold record ids rather than text, so they are resolved to display
            // strings through the linked table.
            if (field.DataType == DataType.TableLink)
            {
                var cell = record.GetCell(field.Id, true);
                if (cell == null)
                    return "";
                // A multi-value link cell is expected as a RecordId[] and a single-value one as a
                // RecordId. A cell of any other type yields null here, and the method returns an
                // empty string.
                var recordIds = field.IsMultiValue ?
                    cell as RecordId[] :
                    cell is RecordId singleId ? new[] { singleId } : null;
                if (recordIds == null)
                    return "";
                var linkTableValue = field.LinkInfo.LinkTableId.Value;
                // The ids are passed as their raw values together with the linked table's id
                // value. The first-element and delimiter options are passed through unchanged.
                return ModelManager.GetRecordsDisplayString(linkTableValue, recordIds.Select(id => id.Value), onlyFirstElement, multiValueDelimiter);
            }
            else
            {
                return record.GetCellDisplayString(field.Id, onlyFirstElement, multiValueDelimiter);
            }
        }

        private void AddItem(IChildTable childTable, TableId tableId)
        {
            var recordCount = childTable.GetRecordCount();
            for (var i = 0; i < recordCount; i++)
            {
                var childRecord = childTable.GetRecord(i);
                // Layer names are numbered from one, so index 0 becomes "1 行目".
                var layerName = string.Format("{0} 行目", i + 1);
                // The layer caption summarises the row with the same values that are then added as
                // its detail rows.
                var caption = GetCellsString(childRecord, tableId);
                using (Layer(layerName, caption))
                {
                    AddItem(childRecord, tableId);
                }
            }
        }

        /// <summary>
        /// The caption joins the same fields as the detail rows below it, the visible,
        /// non-calculated ones, in declaration order with ", ".
        /// </summary>
        private string GetCellsString(IRecord record, TableId tableId)
        {
            var valueStrings = new List<string>();
            var fields = record.Band.GetFields();
            foreach (var field in fields)
            {
                if (DbPermissions.IsFieldVisible(tableId, field.Id) && field.IsCalculated() == false)
                {
                    var valueStr = GetValueString(record, field);
                    valueStrings.Add(valueStr);
                }
            }
            return string.Join(", ", valueStrings);
        }

        private DbHistoryViewModel.DetailText GetDetailText(IField field, IRecord record)
        {
            if (field.IsMultiValue)
            {
                // A newline delimiter puts each value on its own line in the detail text. The row
                // value itself uses GetValueString's defaults.
                var valueStr = GetValueString(record, field, false, "\n");
                var detailText = CreateDetailText(field.Name, valueStr);
                return detailText;
            }
            // Null tells Add that the row has no detail text.
            return null;
        }
    }
}
