namespace Main.Card
{
    /// <summary>
    /// What a layout pass of the card's record part applies: a zoom (null keeps the current one)
    /// and whether the items are laid out for editing.
    /// </summary>
    internal class CardLayoutViewArg
    {
        public int? Zoom { get; }
        public bool EditMode { get; }

        public CardLayoutViewArg(int? zoom, bool editMode)
        {
            Zoom = zoom;
            EditMode = editMode;
        }
    }
}
