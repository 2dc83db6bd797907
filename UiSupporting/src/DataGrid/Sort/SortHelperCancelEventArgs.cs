using System.ComponentModel;

namespace UiSupporting.DataGrid.Sort
{
    /// <summary>
    /// A drag reorder about to be applied; setting Cancel keeps the order.
    /// </summary>
    public class SortHelperCancelEventArgs : CancelEventArgs
    {
        public DraggingTarget DraggingTarget { get; }

        public SortHelperCancelEventArgs(DraggingTarget draggingTarget)
        {
            DraggingTarget = draggingTarget;
        }
    }
}
