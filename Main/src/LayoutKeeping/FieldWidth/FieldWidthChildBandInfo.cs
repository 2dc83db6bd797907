/*
 * Finds the child table of one band under a record in a view table. Setup must run before the
 * three view properties are read. When the record id is empty it adds a new root record; otherwise
 * it refreshes the existing record and fetches it. It then picks the band's child table by index.
 */
namespace Main.LayoutKeeping.FieldWidth;

using DataStructure;
using UiSupporting.DataGrid;

public class FieldWidthChildBandInfo {

    public IBand        ChildBand          { get; }
    public RecordId     RecordId          { get; }
    public ViewBand     ChildViewBand      { get; private set; } = null!;
    public ViewRootRecord ViewRootRecord  { get; private set; } = null!;
    public ViewChildTable ChildViewTable   { get; private set; } = null!;

    public FieldWidthChildBandInfo( IBand childBand, RecordId recordId ){
        ChildBand          = childBand;
        RecordId          = recordId;
    }

    public void Setup(ViewTable viewTable) {
        ChildViewBand = viewTable.GetViewBand(ChildBand.Id);

        if(RecordId.IsEmpty) {
            ViewRootRecord = new ViewRootRecord();
            viewTable.Add(ViewRootRecord);
        } else {
            viewTable.UpdateRecords(new[] { RecordId });
            ViewRootRecord = viewTable.GetViewRootRecord( RecordId );
        }

        var index = ViewRootRecord.GetViewChildTableIndex(viewTable.RootViewBand, ChildBand.Id);
        ChildViewTable = ViewRootRecord.ChildTables[index];
    }

}
