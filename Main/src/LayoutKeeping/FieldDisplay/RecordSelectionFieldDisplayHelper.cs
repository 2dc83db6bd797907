/*
 * Supplies a single node, without a checkbox, for the selection window's root band, keeping the
 * usual choice between database and custom field order. On OK its apply action passes the reduced
 * layout back to the selection window.
 */
using System.Collections.Generic;

using DataStructure;
using UiSupporting;
using UiSupporting.DataGrid;
using Main.Parts.RecordSelection;

// RecordSelectionWindow のフィールド表示設定を行います。

namespace Main.LayoutKeeping.FieldDisplay;

internal class RecordSelectionFieldDisplayHelper : FieldDisplayHelper
{
    private readonly RecordSelectionWindow      _recordSelectionWindow;
        
    private ITable Table => _recordSelectionWindow.Table;

    public RecordSelectionFieldDisplayHelper(
        UiGlobal           uiGlobal,
        RecordSelectionWindow recordSelectionWindow) : base(uiGlobal)
    {
        // OwnerWindow is left unset, so ShowSetting opens the dialog without an owner.
        _recordSelectionWindow = recordSelectionWindow;
    }
        
    protected override string GetTitle()
    {
        return $"「{Table.Name}」選択ドロップダウンリストの表示フィールドを設定します。";
    }

    protected override void GetViewNodeList(IList<FieldDisplayViewNode> nodes)
    {
        var nodeName = Table.Name ?? "";
        var content = ReduceContent(_recordSelectionWindow.GetLayoutContent(true));
        var viewNode = GetViewNodeCheck<FieldDisplayViewNodeNoCheck>(nodeName, Table, Table.GetRootBand(), true, content.FieldLayout);
        viewNode.ApplyAction = () => _recordSelectionWindow.SetLayoutContent(content, true);
        nodes.Add(viewNode);
    }
}
