/*
 * Lists the comparison kinds for a simple value condition, each tagged with a Name attribute
 * holding its display label.
 */
using CommonData;

namespace UiSupporting.ConditionFormula;

/// <summary>
/// 比較式（値型総称条件）の種別
/// </summary>
public enum SimpleConditionCompareType {
	/// <summary>
	/// Numbering starts at 1, so a default value of 0 matches no member.
	/// </summary>
	[Name("と一致")]
	Equals = 1,
	[Name("と不一致")]
	NotEquals,
	[Name("を含む")]
	Contains,
	[Name("を含まない")]
	NotContains,
	[Name("で始まる")]
	StartsWith,
	[Name("で終わる")]
	EndsWith,
	[Name("より大きい")]
	GreaterThan,
	[Name("以上")]
	GreaterEqual,
	[Name("より小さい")]
	LessThan,
	[Name("以下")]
	LessEqual,
	[Name("より後")]
	LaterThan,
	[Name("以降")]
	LaterEqual,
	[Name("より前")]
	EarlierThan,
	[Name("以前")]
	EarlierEqual,
}
