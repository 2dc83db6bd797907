/*
 * Adds an extension on a GridDesktop worksheet that reports whether any cell in a rectangular
 * range is part of a merged area, by probing each cell in turn.
 */
using Aspose.Cells;
using DataStructure;
using JetBrains.Annotations;
using Main.Data;
using Main.Output;
using Main.Output.Mapping;
using Main.Output.Preview;
using Main.Output.TemplateGenerating;
using Main.Tools;
using UiSupporting;

namespace Main.Output
{
    public static class WorksheetExtensions
    {
        /// <summary>指定範囲内に結合されたセルが含まれているか</summary>
        /// <param name="range"></param>
        /// <returns></returns>
        public static bool IncludeMergedCell(this Aspose.Cells.GridDesktop.Worksheet worksheet, Aspose.Cells.GridDesktop.CellRange range)
        {
            // The scan goes column by column and returns on the first merged cell found. A range
            // whose start is past its end is never entered and yields false.
            for (int i = range.StartColumn; i <= range.EndColumn; i++)
                for (int j = range.StartRow; j <= range.EndRow; j++)
                {
                    // CellLocation takes the row first, so j (the row) precedes i (the column).
                    Aspose.Cells.GridDesktop.CellLocation loc = new Aspose.Cells.GridDesktop.CellLocation(j, i);
                    if (worksheet.CellInMerged(loc)) return true;
                }
            return false;
        }
        
    }
}
