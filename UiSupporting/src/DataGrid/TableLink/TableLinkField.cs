/*
 * Sets up a grid Field to show a link field: values pass through TableLinkFieldConverter and are
 * edited as TableLinkFieldValue. Calculated fields get a plain text editor, so only non-calculated
 * fields open the record selection combo.
 */
using DataStructure;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using System;
using System.Windows.Controls;
using UiSupporting.ValueList;

namespace UiSupporting.DataGrid.TableLink
{
    class TableLinkField
    {
        public void SetupLink(Field uiField, int fieldIndex, IField field, ValueListItemsManager valueListItemsManager, Func<ViewRootRecord> getViewRootRecordFunc)
        {
            uiField.Converter = new TableLinkFieldConverter(valueListItemsManager, field, getViewRootRecordFunc);
            uiField.Settings.EditAsType = typeof(TableLinkFieldValue);
            if (field.IsCalculated())
            {
                uiField.Settings.EditorType = typeof(XamTextEditor);
            }
            else
            {
                uiField.Settings.EditorType = typeof(TableLinkComboEditor);
            }
        }
    }
}
