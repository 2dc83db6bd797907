/*
 * Shows a null Value as "(空白)"; setting that text back stores null, so the empty entry
 * round-trips.
 */
namespace Main.Parts.Filter.ComboItems
{
    public class ComboItemString : IComboItem<string>
    {
        public const string EmptyDisplay = "(空白)";

        public string Value { get; set; }

        public string DisplayText 
        {
            get => Value ?? EmptyDisplay;
            set => Value = value == EmptyDisplay ? null : value;
        }
    }
}
