/*
 * Enumerates how label-template zoom units or text fit their content: none, wrap, or shrink, each
 * Name-labeled.
 */
using CommonData;

namespace Main.Output.TemplateGenerating.LabelTemplate {
	/// <summary>
	/// [ラベルテンプレートで作成するXAML]ZoomUnitまたはTextのAlignmentControl属性をあらわす。
	/// 他の列挙型も同様に使用されるところと同じ順序で列挙する。
	/// </summary>
	public enum AlignmentControl {
		[Name("制御なし")]
		None,
		[Name("折り返して全体を表示")]
		TextWrapped,
		[Name("縮小して全体を表示")]
		Shrink,
	}
}
