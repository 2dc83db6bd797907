/*
 * Extension methods that restrict editing in a GridDesktop control. One protects only the focused
 * cell and moves that protection as focus changes. The other makes every sheet read-only and
 * clears any selection as soon as it changes.
 */
using Aspose.Cells.GridDesktop;
using Aspose.Cells.GridDesktop.Data;

namespace Main.Output
{
    public static class GridDesktopExtensions
    {
        /// <summary>
        /// クリックしたセルを編集不可にします。
        /// 現在の実装では、一度に複数のセルを選択して保護状態を同時に変更することはできません。
        /// また、セルの保護を解除すると同時に他のセルを保護状態に変更することもできません。
        /// </summary>
        public static void SetNonEditable(this GridDesktop desktop)
        {
            GridCell targetCell = desktop.GetActiveWorksheet().GetFocusedCell();
            if (targetCell != null)
            {
                targetCell.Protected = true;
            }
            // Each change unprotects the previously focused cell and protects the new one; every
            // call to this method adds another handler.
            desktop.FocusedCellChanged += (object sender, CellEventArgs args) =>
            {
                if (targetCell != null)
                {
                    targetCell.Protected = false;
                }
                targetCell = args.Cell;
                targetCell.Protected = true;
            };
        }

        public static void SetViewSheets(this GridDesktop desktop)
        {
            var worksheets = desktop.Worksheets;
            for (int sheetCnt = 0; sheetCnt < worksheets.Count; sheetCnt++)
            {
                worksheets[sheetCnt].SetAllCellsReadonly();
            }

            // Every change of the selected range clears the selection on the active sheet.
            desktop.SelectedCellRangeChanged += (object sender, CellRangeEventArgs args) =>
            {
                desktop.GetActiveWorksheet().ClearSelection();
            };
        }
    }
}
