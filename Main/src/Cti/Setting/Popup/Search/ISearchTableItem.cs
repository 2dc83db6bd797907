/*
 * Exposes the table ID of a search table item.
 */
using CommonData;
using DataStructure;

namespace Main.Cti.Setting.Popup.Search
{
    public interface ISearchTableItem
    {
        TableId ItemTableId { get; }
    }
}
