/*
 * Holds the options for the formula input tree. ShowTemplateItem has no state of its own; it is
 * derived from whether TemplateMappingType is set.
 */
using Main.Output;

namespace Main.FieldDefinition.Calculation
{
    public class FormulaInputOption
    {
        /// <summary>
        /// テンプレート項目の表示フラグ
        /// </summary>
        public bool ShowTemplateItem
        {
            // A null mapping type hides the template and output record items.
            get { return TemplateMappingType.HasValue; }
        }

        /// <summary>
        /// テンプレートデータの種別
        /// </summary>
        public MappingType? TemplateMappingType { get; set; }
    }
}
