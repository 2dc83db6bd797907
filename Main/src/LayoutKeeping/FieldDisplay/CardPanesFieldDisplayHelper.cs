/*
 * Builds one tree node for each dock pane, in visible order, whose content is a card records pane,
 * so the shared dialog can edit each tab's field layout and whether the tab is shown. Each node
 * holds a reduced copy of that pane's card table layout. Its apply action runs only after the
 * dialog is confirmed: it writes the layout back and shows or hides the tab to match the node's
 * checkbox.
 */
using Main.Card;

// CardPane のフィールド表示設定（凍結列、表示／非表示）を設定します。

namespace Main.LayoutKeeping.FieldDisplay;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using UiSupporting;
using UiSupporting.DataGrid;
using Infragistics.Windows.DockManager;

internal class CardPanesFieldDisplayHelper : FieldDisplayHelper
{
    private readonly CardWindow _cardWindow;

    public CardPanesFieldDisplayHelper(
        UiGlobal         uiGlobal,
        CardWindow cardWindow) : base(uiGlobal)
    {
        OwnerWindow = _cardWindow = cardWindow;
    }
        
    protected override string GetTitle()
    {
        return $"「{_cardWindow.Table.Name}」カード{_cardWindow.LayoutNameDisplay}のタブ内の表示設定を行います。";
    }
        
    protected override string GetTreeHeader()
    {
        return "タブ/階層";
    }
        
    /// <summary>
    /// The active pane's header matches the node name built below, so that tab is preselected in
    /// the dialog. With no active pane this returns null and the dialog falls back to the first
    /// node.
    /// </summary>
    protected override string GetActiveNodeName()
    {
        return _cardWindow.DockManager.ActivePane?.Header?.ToString();
    }

    protected override void GetViewNodeList(IList<FieldDisplayViewNode> nodes)
    {
        foreach (var pane in _cardWindow.DockManager.GetPanes(PaneNavigationOrder.VisibleOrder))
        {
            switch (pane.Content)
            {
            // カードテーブルのレイアウトは CardRecordsPane に格納されます。
            case ICardRecordsPane recordsPane:
                string         header       = $"{pane.Header}";
                // A pane that is collapsed or hidden still gets a node, with its checkbox
                // unchecked, so the user can show the tab again.
                bool           isVisible    = pane.Visibility == Visibility.Visible;
                var            content      = ReduceContent(recordsPane.GetCardTableLayoutContent(true));
                var viewNode = GetViewNodeCheck<FieldDisplayViewNodeCheck>(header, recordsPane.Table, recordsPane.Band, isVisible, content.FieldLayout);
                viewNode.ApplyAction = () =>
                {
                    recordsPane.SetCardTableLayoutContent(content, true);
                    _cardWindow.SetTabVisible(pane, viewNode.IsChecked);
                };
                nodes.Add(viewNode);
                break;
            }
        }
    }
}
