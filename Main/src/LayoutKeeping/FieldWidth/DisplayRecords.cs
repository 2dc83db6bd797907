/*
 * Groups a table with the ids of the records to show from it, both fixed when the object is built.
 */
namespace Main.LayoutKeeping.FieldWidth;

using DataStructure;

public class DisplayRecords {

    public ITable       Table     { get; }
    public RecordId[]   RecordIds { get; }

    public DisplayRecords( ITable table, RecordId[] recordIds ){
        Table      = table;
        RecordIds = recordIds;
    }

}
