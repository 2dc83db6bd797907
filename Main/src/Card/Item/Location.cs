namespace Main.Card.Item
{
    /// <summary>
    /// Logical column and row of a card item in its group's grid; compared by value.
    /// </summary>
    public class Location
    {
        public int Column { get; }
        public int Row { get; }

        public Location(int column, int row)
        {
            Column = column;
            Row = row;
        }

        /// <summary>
        /// Returns null for null content, so an item without a saved location stays unplaced.
        /// </summary>
        public static Location GetInstance(LocationContent content)
        {
            return content == null ? null : new Location(content.Column, content.Row);
        }

        public LocationContent GetContent()
        {
            return new LocationContent { Column = Column, Row = Row };
        }

        public override bool Equals(object obj)
        {
            return obj is Location other && other.Column == Column && other.Row == Row;
        }

        public override int GetHashCode()
        {
            return (Column * 397) ^ Row;
        }

        public override string ToString()
        {
            return $"({Column}, {Row})";
        }
    }

    /// <summary>
    /// Saved form of <see cref="Location"/>.
    /// </summary>
    public class LocationContent
    {
        public int Column { get; set; }
        public int Row { get; set; }
    }
}
