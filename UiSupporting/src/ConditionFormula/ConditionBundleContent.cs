/*
 * Stored form of a ConditionBundle: either a formula string or a simple condition.
 */
namespace UiSupporting.ConditionFormula
{
	public class ConditionBundleContent
	{
		//
		// プロパティ群
		//
		public string Formula { get; set; }
		public SimpleConditionContent SimpleCondition { get; set; }
	}
}
