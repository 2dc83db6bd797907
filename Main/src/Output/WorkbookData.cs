/*
 * Pairs an Aspose workbook with a flag saying whether it contains macros, and maps that flag to
 * the xlsm or xlsx extension and save format. Because SupportMacro is false, any workbook built
 * from a path, and any save format chosen from a path, comes out as non-macro xlsx.
 */
using System;
using Aspose.Cells;
using JetBrains.Annotations;

namespace Main.Output
{
    public class WorkbookData
    {
        //マクロ対応するならマクロ有無で
        //出力ファイル形式を xlsm 出力に変えねばならない。
        private const bool SupportMacro = false;

        public Workbook Workbook { get; }

        public bool ContainsMacro { get; }

        public WorkbookData(Workbook workbook, bool containsMacro)
        {
            Workbook = workbook;
            ContainsMacro = containsMacro;
        }

        /// <summary>
        /// The macro flag is derived from the file name, not from the workbook's content.
        /// </summary>
        public WorkbookData(Workbook workbook, [NotNull]string path) : this(workbook, IsMacroPath(path)) { }

        private static bool IsMacroPath([NotNull]string path)
        {
            // With SupportMacro false, the && short-circuits, so this returns false for every
            // path, including ".xlsm" ones.
            return SupportMacro && path.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The extension is returned without a leading dot.
        /// </summary>
        public static string GetFileExt(bool containsMacro)
        {
            return containsMacro ? "xlsm" : "xlsx";
        }

        #region 保存形式指定

        public static SaveFormat GetSaveFormat([NotNull]string path)
        {
            return GetSaveFormat(IsMacroPath(path));
        }

        public static SaveFormat GetSaveFormat(bool containsMacro)
        {
            return containsMacro ? SaveFormat.Xlsm : SaveFormat.Xlsx;
        }

        #endregion 保存形式指定
    }
}
