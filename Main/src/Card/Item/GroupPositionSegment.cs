namespace Main.Card.Item
{
    /// <summary>
    /// One step of a <see cref="GroupPosition"/>: the index within an array of the given
    /// orientation. Compared by value.
    /// </summary>
    public class GroupPositionSegment
    {
        public ArrayOrientation Orientation { get; set; }
        public int Index { get; set; }

        public override bool Equals(object obj)
        {
            return obj is GroupPositionSegment other && other.Orientation == Orientation && other.Index == Index;
        }

        public override int GetHashCode()
        {
            return ((int)Orientation * 397) ^ Index;
        }
    }
}
