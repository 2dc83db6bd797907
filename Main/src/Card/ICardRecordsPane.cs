/*
 * Declares a card pane that shows one table and band as a grid, with zoom, field widths, a zoom
 * window, record jumping and saving or restoring its layout through CardTableLayoutContent.
 */
using DataStructure;
using Main.LayoutKeeping;
using UiSupporting.DataGrid;

namespace Main.Card
{
    public interface ICardRecordsPane : ITabStopItem
    {
        ITable Table { get; }
        IBand Band { get; }
        int Zoom { get; }

        CardTableLayoutContent GetCardTableLayoutContent(bool? hasFieldOrder);
        void SetCardTableLayoutContent(CardTableLayoutContent content, bool explicitInitialize);

        DataGridFieldWidthController GetFieldWidthController();

        void ShowZoomWindow();

        void JumpRecordTo(RecordPosition position);
    }
}
