/*
 * A link value shown in a cell: the linked record ids, their display text and the container that
 * made it. It compares by text and ids, prints as its text, and converts to and from clipboard
 * data through CopyAndPaste.
 */
using System.Linq;
using System.Windows;
using DataStructure;
using DataStructure.Permissions;
using UtilitiesLib.Basic;
using UiSupporting.UiUtilities;

namespace UiSupporting.DataGrid.TableLink
{
    public class TableLinkFieldValue
    {
        public RecordId[] RecordIds { get; }
        public IFieldElementContainer Container { get; }

        private readonly string _text;

        public TableLinkFieldValue(RecordId[] recordIds, string text, IFieldElementContainer container)
        {
            if (recordIds != null)
            {
                recordIds = recordIds.Where(id => !id.IsEmpty).ToArray();
            }
            // Empty ids are removed, and an empty result is stored as null, so having no ids and
            // having only empty ids compare equal.
            RecordIds = (recordIds == null || recordIds.Length == 0) ? null : recordIds;
            _text = text;
            Container = container;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is TableLinkFieldValue value)) return false;
            if (obj.GetType() != GetType()) return false;
            return _text == value._text && ObjectUtility.ArrayEquals(RecordIds, value.RecordIds);
        }

        public override int GetHashCode()
        {
            // Only the first id feeds the hash, and values with no ids hash to 0.
            if (RecordIds != null && RecordIds.Length > 0) return RecordIds[0].GetHashCode();
            return 0;
        }

        public override string ToString()
        {
            return _text;
        }
        public DataObject GetDataObject(TableId tableId)
        {
            return CopyAndPaste.GetRecordIdsDataObject(tableId, RecordIds, _text);
        }

        public static TableLinkFieldValue GetValue(IDataObject dataObj, ITable table, TableLinkFieldConverter converter, bool isMultiValue)
        {
            var ids = CopyAndPaste.GetRecordIds(dataObj, table, isMultiValue);
            // Returns null when the clipboard data gives no ids.
            if (ids == null) return null;
            return converter.GetValue(ids);
        }
    }
}
