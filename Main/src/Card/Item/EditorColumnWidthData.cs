namespace Main.Card.Item
{
    /// <summary>
    /// Width of an editor column; a stretchable column shares the spare width, up to MaxWidth
    /// unless that is NaN.
    /// </summary>
    public class EditorColumnWidthData
    {
        private const double DefaultWidth = 200;

        /// <summary>
        /// Built-in width used when no level of the card sets one.
        /// </summary>
        public static EditorColumnWidthData Default { get; } = new EditorColumnWidthData(DefaultWidth, true, double.NaN);

        public double Width { get; }
        public bool CanStretch { get; }
        public double MaxWidth { get; }

        public EditorColumnWidthData(double width, bool canStretch, double maxWidth)
        {
            Width = width;
            CanStretch = canStretch;
            MaxWidth = maxWidth;
        }

        /// <summary>
        /// Returns null for null content, which means the value is inherited.
        /// </summary>
        public static EditorColumnWidthData GetInstance(EditorColumnWidthDataContent content)
        {
            return content == null ? null : new EditorColumnWidthData(content.Width, content.CanStretch, content.MaxWidth);
        }

        public EditorColumnWidthDataContent GetContent()
        {
            return new EditorColumnWidthDataContent { Width = Width, CanStretch = CanStretch, MaxWidth = MaxWidth };
        }

        /// <summary>
        /// Base width of the column; an unset or negative width gives the built-in one.
        /// </summary>
        public double GetWidth()
        {
            return double.IsNaN(Width) || Width < 0 ? DefaultWidth : Width;
        }
    }

    /// <summary>
    /// Saved form of <see cref="EditorColumnWidthData"/>.
    /// </summary>
    public class EditorColumnWidthDataContent
    {
        public double Width { get; set; }
        public bool CanStretch { get; set; }
        public double MaxWidth { get; set; }
    }
}
