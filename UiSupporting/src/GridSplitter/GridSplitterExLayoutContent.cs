/*
 * Holds a serialisable snapshot of a GridSplitterEx's state, storing its GridLength as a separate
 * unit type and value that GetGridLength rebuilds.
 */
using System.Windows;
using System.Windows.Controls;

namespace UiSupporting.GridSplitter
{
    public class GridSplitterExLayoutContent
    {
        public GridUnitType GridLengthType { get; set; }

        public double GridLengthValue { get; set; }

        public Orientation Orientation { get; set; }

        public bool IsLargerSub { get; set; }

        public bool ShowChangeButton { get; set; }

        public bool IsOpened { get; set; }

        public void SetGridLength(GridLength gridLength)
        {
            GridLengthType = gridLength.GridUnitType;
            GridLengthValue = gridLength.Value;
        }

        public GridLength GetGridLength()
        {
            return new GridLength(GridLengthValue, GridLengthType);
        }
    }
}
