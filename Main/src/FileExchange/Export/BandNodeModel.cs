/*
 * Builds a tree of export nodes from a database band and the grid's field layouts, keeping only
 * the child bands that the grid shows as child layouts and recursing into each of them. Each node
 * turns the grid's position-sorted normal fields into ExportFieldItem entries, resolves each UI
 * field to its database field, and marks hidden columns as not output. GetFieldItemList then walks
 * the tree depth-first, emitting a node's own items before those of its children, so the flat list
 * follows grid column order within each band.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DataStructure;
using Infragistics.Windows.DataPresenter;
using UiSupporting.DataGrid;

namespace Main.FileExchange.Export
{
    public class BandNodeModel
    {
        private readonly ExportFieldItem[] _fieldItems;

        public IBand Band { get; }
        public string DisplayName { get; }
        /// <summary>
        /// Child nodes in the order GetChildren returns them; a child band with no matching child
        /// layout in the grid is left out together with its whole subtree.
        /// </summary>
        public IList<BandNodeModel> Children { get; }

        public IDatabase Db => Band.GetDatabase();

        public BandNodeModel(string displayName, IBand band, FieldLayoutCollection fieldLayouts)
        {
            // The grid layout is looked up by band ID and supplies both the child band IDs and the
            // column order used below.
            var uiBand = DataGridFieldManager.FindFieldLayout(fieldLayouts, band.Id);
            var childBandIds = DataGridFieldManager.GetChildBandIds(uiBand);
            Band = band;
            DisplayName = displayName;
            Children = band.GetChildren()
                .Where(child => childBandIds.Contains(child.Id))
                .Select(child => new BandNodeModel(child.Name, child, fieldLayouts))
                .ToArray();

            string bandName = band.Name;
            bool isRoot = band.Id == band.Schema.RootBand.Id;
            var uiFields = DataGridFieldManager.GetPositionSortedNormalFields(uiBand, true);
            _fieldItems = uiFields.Select(field => GetFieldItem(bandName, field, isRoot)).ToArray();
        }

        private static ExportFieldItem GetFieldItem(string bandName, Field uiField, bool isRoot)
        {
            var dbField = DataGridFieldManager.GetDbField(uiField, true);
            var fieldItem = GetFieldItem(bandName, dbField, isRoot);
            // A field that is not Visible in the grid is still included in the list, only with
            // Output set to false.
            if (uiField.Visibility != Visibility.Visible) {
                fieldItem.Output = false;
            }
            return fieldItem;
        }

        private static ExportFieldItem GetFieldItem(string bandName, IField dbField, bool isRoot)
        {
            // Names are qualified by band, e.g. band Orders and field Date give Orders/Date; a
            // null or empty band name leaves just Date.
            string fieldName = string.IsNullOrEmpty(bandName)
                ? dbField.Name
                : $"{bandName}/{dbField.Name}";
            var output = true;
            return new ExportFieldItem {
                Output = output,
                FieldId = dbField.Id,
                DbField = fieldName,
                Band = dbField.Band,
                IsMultiValue = dbField.IsMultiValue,
                LinkFieldItems = GetLinkFieldItems(dbField)
            };
        }

        private static Infragistics.Collections.ObservableCollectionExtended<ExportFieldItem>? GetLinkFieldItems(IField linkField)
        {
            // Only link fields get sub-items, one per root field of the linked table, named
            // Table:Field; for any other field LinkFieldItems stays null.
            if (!linkField.IsLink(true)) {
                return null;
            }
            var table = linkField.GetLinkTable()!;
            return new Infragistics.Collections.ObservableCollectionExtended<ExportFieldItem>(
                table.GetRootFields().Select(field => GetLinkFieldItem(table.Name, field)).ToList());
        }

        private static ExportFieldItem GetLinkFieldItem(string tableName, IField field)
        {
            return new ExportFieldItem {
                FieldId = field.Id,
                DbField = $"{tableName}:{field.Name}",
                IsMultiValue = field.IsMultiValue
            };
        }

        public Infragistics.Collections.ObservableCollectionExtended<ExportFieldItem> GetFieldItemList()
        {
            var list = new Infragistics.Collections.ObservableCollectionExtended<ExportFieldItem>();
            GetFieldItemList(list);
            return list;
        }

        /// <summary>
        /// Pre-order recursion appending into one shared list, e.g. root fields A and B with a
        /// child holding C give A, B, C.
        /// </summary>
        private void GetFieldItemList(Infragistics.Collections.ObservableCollectionExtended<ExportFieldItem> list)
        {
            list.AddRange(_fieldItems);
            foreach (var child in Children) {
                child.GetFieldItemList(list);
            }
        }
    }
}
