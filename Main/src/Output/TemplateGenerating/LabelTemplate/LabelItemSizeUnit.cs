using CommonData;

namespace Main.Output.TemplateGenerating.LabelTemplate {
	/// <summary>
	/// [ラベルテンプレートで作成するXAML]ZoomUnitまたはTextのHeightまたはWidth単位をあらわす。
	/// 他の列挙型も同様に使用されるところと同じ順序で列挙する。
	/// </summary>
	public enum LabelItemSizeUnit {
		/// <summary>
		/// ラベル上余白の幅（または高さ）に対する相対値。
		/// </summary>
		[Name("相対値")]
		RelativeValue,
		/// <summary>
		/// Absolute size in millimetres, unlike RelativeValue which scales with the label's top
		/// margin.
		/// </summary>
		[Name("mm")]
		Millimeter,
	}
}
