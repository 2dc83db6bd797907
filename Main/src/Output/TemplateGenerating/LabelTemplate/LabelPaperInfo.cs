/*
 * Holds the descriptive fields of one label data sheet and builds a one-line display name from
 * them. GetDisplayName joins with spaces only the parts that are present, in a fixed order: maker,
 * product, a bracketed paper summary from GetSettingString, sheet count, product code and JAN
 * code.
 */
using System.Collections.Generic;
using System.Linq;
// ReSharper disable CollectionNeverUpdated.Global
// ReSharper disable UnusedAutoPropertyAccessor.Global
// ReSharper disable ClassWithVirtualMembersNeverInherited.Global

namespace Main.Output.TemplateGenerating.LabelTemplate
{
    // ラベル・データシートの情報
    public class LabelPaperInfo
    {
        public string MakerName { get; set; }
        public string ProductName { get; set; }
        public int SheetCount { get; set; }

        public string ProductCode { get; set; }

        public string JanCode { get; set; }

        public string Url { get; set; }

        public LabelPaperSetting PaperSetting { get; set; }

        // ラベルの設定から表示名を作る
        public string GetDisplayName()
        {
            var list = new List<string>();

            if (!string.IsNullOrEmpty(MakerName))
            {
                list.Add(MakerName);
            }

            if (!string.IsNullOrEmpty(ProductName))
            {
                list.Add(ProductName);
            }

            // The summary is null when there is no setting and empty when nothing in it can be
            // described; both cases are skipped below.
            string settingString = GetSettingString(PaperSetting);

            if (!string.IsNullOrEmpty(settingString))
            {
                list.Add('(' + settingString + ')');
            }

            if (SheetCount > 0)
            {
                list.Add($"{SheetCount}シート");
            }

            if (!string.IsNullOrEmpty(ProductCode))
            {
                list.Add('#' + ProductCode);
            }

            if (!string.IsNullOrEmpty(JanCode))
            {
                list.Add("JAN:" + JanCode);
            }

            // For example, maker A, product B, summary "100x150mm用紙 4面", 2 sheets, code 123 and
            // JAN 456 give "A B (100x150mm用紙 4面) 2シート #123 JAN:456".
            return string.Join(" ", list);
        }

        // ラベル設定の表示用文字列を作る
        private static string GetSettingString(LabelPaperSetting paperSetting)
        {
            if (paperSetting == null)
            {
                return null;
            }

            var list = new List<string>();

            // A custom paper is described by its own width and height. A standard size uses the
            // name from PaperDefinitions, with 横 appended when rotated, and adds nothing if the
            // size is not defined there.
            if (paperSetting.PaperSize == Aspose.Cells.PaperSizeType.Custom)
            {
                list.Add($"{paperSetting.Width}x{paperSetting.Height}mm用紙");
            }
            else
            {
                var definition = PaperDefinitions.Get(paperSetting.PaperSize);
                if (definition != null)
                {
                    string sideString = paperSetting.IsRotated ? "横" : null;
                    list.Add(definition.Name + sideString);
                }
            }

            // The label count is columns times rows, so 3 by 4 gives 12面; a zero or negative count
            // is left out.
            int labelCount = paperSetting.LabelMatrix.Columns * paperSetting.LabelMatrix.Rows;
            if (labelCount > 0)
            {
                list.Add($"{labelCount}面");
            }

            // The label size is listed only when both sides are positive.
            if (paperSetting.LabelSize.Width > 0 && paperSetting.LabelSize.Height > 0)
            {
                list.Add($"{paperSetting.LabelSize.Width}x{paperSetting.LabelSize.Height}mm");
            }

            return string.Join(" ", list);
        }
    }
}
