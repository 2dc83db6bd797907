/*
 * Stands in for a link-reference records pane: it starts with an InitialLinkRefRecordsPane and
 * swaps in the real pane through GetReal when ChangeToReal is called. Methods that need the real
 * grid, such as layout content, field widths, the zoom window and displayed records, call
 * ChangeToReal first. Activate, JumpRecordTo and the properties forward to whichever pane Target
 * holds at that moment.
 */
using DataStructure;
using Infragistics.Windows.DockManager;
using Main.LayoutKeeping;
using Main.LayoutKeeping.FieldWidth;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.UserControls;

namespace Main.Card;

class LazyLinkRefRecordsPane : LazyLoadingPane<ILinkRefRecordsPane>, ICardRecordsPane, ITabStopItem
{
  public LazyLinkRefRecordsPane(CardWindow parent,
    ContentPane contentPane, UiGlobal uiGlobal, ITable table, FieldId fieldId,
    ViewRootRecord viewRootRecord, CardTableLayoutContent tableLayoutContent) : base(
    new InitialLinkRefRecordsPane(parent, contentPane, uiGlobal, table,
      fieldId, viewRootRecord, tableLayoutContent), GetReal)
  {
  }

  public ITable Table => ((ICardRecordsPane) Target).Table;

  public bool HandleTabInItem => true;

  public IBand Band => ((ICardRecordsPane) Target).Band;

  public int Zoom => ((ICardRecordsPane) Target).Zoom;

  /// <summary>
  /// Expects the replaced pane to be the InitialLinkRefRecordsPane given to the base constructor,
  /// and asks it to build the real pane.
  /// </summary>
  private static ILinkRefRecordsPane GetReal(ILinkRefRecordsPane oldPane)
  {
    return (oldPane as InitialLinkRefRecordsPane).CreateRealPane();
  }

  public void Activate(bool isForward)
  {
    ((ITabStopItem) Target).Activate(isForward);
  }

  public CardTableLayoutContent GetCardTableLayoutContent(bool? hasFieldOrder)
  {
    ChangeToReal();
    return ((ICardRecordsPane) Target).GetCardTableLayoutContent(hasFieldOrder);
  }

  public void SetCardTableLayoutContent(CardTableLayoutContent content, bool explicitInitialize)
  {
    ChangeToReal();
    ((ICardRecordsPane) Target).SetCardTableLayoutContent(content, explicitInitialize);
  }

  public DataGridFieldWidthController GetFieldWidthController()
  {
    ChangeToReal();
    return ((ICardRecordsPane) Target).GetFieldWidthController();
  }

  public void ShowZoomWindow()
  {
    ChangeToReal();
    ((ICardRecordsPane) Target).ShowZoomWindow();
  }

  public void JumpRecordTo(RecordPosition position)
  {
    ((ICardRecordsPane) Target).JumpRecordTo(position);
  }

  public DisplayRecords GetDisplayRecords()
  {
    ChangeToReal();
    return Target.GetDisplayRecords();
  }
}
