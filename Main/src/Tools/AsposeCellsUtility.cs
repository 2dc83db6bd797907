/*
 * Maps a grid cell to the cell that stands for it: a negative row or column gives null, a cell in
 * a merged range gives that range's top-left cell, and any other cell is returned unchanged.
 */
using Aspose.Cells.GridDesktop;

namespace Main.Tools
{
    internal class AsposeCellsUtility
    {
        public static CellLocation GetMergeCorrectionLocation(CellLocation location, Worksheet sheet)
        {
            if (location.Column < 0 || location.Row < 0)
                return null;

            var mergeNumber = sheet.MergeFocused(location);
            if (mergeNumber < 0)
                return location;

            // 結合セルの場合は、結合の開始位置で代行する。
            var range = sheet.GetMerge(mergeNumber);
            return new CellLocation(range.StartRow, range.StartColumn);
        }
    }
}
