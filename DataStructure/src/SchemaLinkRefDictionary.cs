/*
 * Maps a table id to a field-id dictionary; GetLinkCount returns its entry count, or 0 for an
 * absent table.
 */
using System.Collections.Generic;

namespace DataStructure {
    public class SchemaLinkRefDictionary : Dictionary<TableId, Dictionary<FieldId, FieldId>> {
        public int GetLinkCount(TableId tableId) {
            if( !this.TryGetValue( tableId, out Dictionary<FieldId, FieldId> dictionary ) ) {
                return 0;
            }
            return dictionary.Count;
        }
    }
}
