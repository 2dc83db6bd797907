/*
 * Saved record list pane state: grid layout and pane parameters plus filter, aggregate and a
 * nullable expansion flag.
 */
using Main.LayoutKeeping;
using Main.Parts.Aggregate;
using Main.Parts.Filter;
using UiSupporting;

namespace Main.MainPanes.RecordList
{
    public interface IRecordListPaneContent : ITableLayoutBaseContent, IRecordListPaneParam
    {
        FilterContent Filter { get; }
        AggregateContent Aggregate { get; }
        bool? IsDefaultExpanded { get; }
    }
}
