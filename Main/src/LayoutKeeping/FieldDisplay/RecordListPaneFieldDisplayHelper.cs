/*
 * Supplies a single node for the record list pane's root band, always in custom field order, so
 * the dialog hides the order choice and lists fields by position. The node has no checkbox, and on
 * OK its apply action passes the reduced layout back to the pane.
 */
using Main.MainPanes.RecordList;

using DataStructure;
using UiSupporting;

// RecordListPane のフィールド表示設定（凍結列、表示／非表示）を設定します。

namespace Main.LayoutKeeping.FieldDisplay;

using System.Collections.Generic;
using System.Windows;
using UiSupporting.DataGrid;

internal class RecordListPaneFieldDisplayHelper : FieldDisplayHelper
{
    private readonly RecordListPane      _recordListPane;
        
    protected override bool AlwaysCustomOrder => true;
        
    private ITable Table => _recordListPane.Table;

    public RecordListPaneFieldDisplayHelper(
        UiGlobal        uiGlobal,
        RecordListPane recordListPane) : base(uiGlobal)
    {
        _recordListPane = recordListPane;
        // Window.GetWindow gives null when the pane is not in a window; ShowSetting then opens the
        // dialog without an owner.
        OwnerWindow     = Window.GetWindow(recordListPane);
    }
        
    protected override string GetTitle()
    {
        return $"開いている表の表示フィールドを設定します。";
    }

    protected override void GetViewNodeList(IList<FieldDisplayViewNode> nodes)
    {
        var nodeName = Table.Name ?? "";
        var content = ReduceContent(_recordListPane.GetLayoutContent(false, false, false, true,
            true, false, false, RecordPosition.None));
        var viewNode = GetViewNodeCheck<FieldDisplayViewNodeNoCheck>(nodeName, Table, Table.GetRootBand(), true, content.FieldLayout);
        viewNode.ApplyAction = () => _recordListPane.SetContent(content, true);
        nodes.Add(viewNode);
    }
}
