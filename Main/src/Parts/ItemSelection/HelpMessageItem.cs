/*
 * Holds an optional label and an optional message, both nullable and settable.
 */
#nullable enable

namespace Main.Parts.ItemSelection;

public class HelpMessageItem
{
    public HelpMessageItem() {}

    public string? Label { get; set; }

    public string? Message { get; set; }
}
