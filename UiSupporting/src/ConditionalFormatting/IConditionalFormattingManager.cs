/*
 * Exposes the current conditional formatting set through a read-only property.
 */
namespace UiSupporting.ConditionalFormatting;

public interface IConditionalFormattingManager {
	/// <summary>
	/// 条件付き書式セット
	/// </summary>
	ConditionalFormattingSet ConditionalFormattingSet { get; }
}
