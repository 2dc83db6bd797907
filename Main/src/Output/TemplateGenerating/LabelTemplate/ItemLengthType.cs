/*
 * Distinguishes a label item's width from its height, each with a Name label.
 */
using CommonData;

namespace Main.Output.TemplateGenerating.LabelTemplate {
	public enum ItemLengthType {
		[Name("幅")]
		Width,
		[Name("高さ")]
		Height,
	}
}
