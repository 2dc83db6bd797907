/*
 * Extends the card records pane for link references with a table and field ID, a docking
 * ContentPane host, updates from a root record, ending edit mode, async unlocking and transaction
 * creation, and disposal.
 */
using System;
using System.Threading.Tasks;
using DataStructure;
using Infragistics.Windows.DockManager;
using Main.LayoutKeeping.FieldWidth;
using UiSupporting;
using UiSupporting.DataGrid;

namespace Main.Card
{
    public interface ILinkRefRecordsPane : ICardRecordsPane, ITabStopItem, IDataEditable, IDisposable 
    {
        TableId TableId { get; }
        FieldId FieldId { get; }
        ContentPane ContentPane { get; }

        void UpdateData(ViewRootRecord record, bool isLayoutEditing);
        void UpdateHeader(bool detail);
        
        bool EndEditMode(bool discard = false);
        Task UnlockAllAsync();
        Task CreateTransactionAsync(ITransaction transaction, CommitHelper commitHelper);

        /// <summary>
        /// Declared with new, so it hides a same-signature SetZoom from a base interface; one
        /// public method in an implementing class satisfies both.
        /// </summary>
        new void SetZoom(int zoom);

        DisplayRecords GetDisplayRecords();

    }
}
