/*
 * Defines the separator card item, a non-field layout element showing optional bold heading text
 * above an optional thin horizontal line. SeparatorCardItemProperty holds its location, spans,
 * placement condition and display settings; it is built from and saved to
 * SeparatorCardItemPropertyContent, and both span setters pass through CardItemProperty's
 * adjusters. The item has no editor, no name label and a fixed height, and UpdateControl must be
 * called after changing the text or line setting for the visuals to follow.
 */
using JetBrains.Annotations;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Main.Card.Item
{
    internal class SeparatorCardItemProperty : ILayoutProperty, ISeparatorProperty
    {
        private int _columnSpan;
        private int _rowSpan;

        public Location LogicalLocation { get; set; }

        public int ColumnSpan
        {
            get => _columnSpan;
            set => _columnSpan = CardItemProperty.AdjustColumnSpan(value);
        }

        public bool IsColumnSpanVariable => true;

        public int RowSpan
        {
            get => _rowSpan;
            set => _rowSpan = CardItemProperty.AdjustRowSpan(value);
        }

        public bool IsRowSpanVariable => true;

        public ItemPlacementCondition PlacementCondition { get; set; }

        public string SeparatorText { get; set; }

        public bool IsSeparatorLineVisible { get; set; }

        /// <summary>
        /// With null content the defaults are a column span of -1 (before adjustment), a row span
        /// of 1, no placement condition, empty text and a visible line.
        /// </summary>
        public SeparatorCardItemProperty([CanBeNull] SeparatorCardItemPropertyContent content)
        {
            LogicalLocation = Location.GetInstance(content?.LogicalLocation);
            ColumnSpan = content?.ColumnSpan ?? -1;
            RowSpan = content?.RowSpan ?? 1;
            PlacementCondition = content?.PlacementCondition ?? ItemPlacementCondition.None;
            SeparatorText = content?.SeparatorText ?? string.Empty;
            IsSeparatorLineVisible = content?.IsSeparatorLineVisible ?? true;
        }

        /// <summary>
        /// Copies the backing fields, which are the adjusted spans, so a save-and-load round trip
        /// keeps normalized values; a null location stays null.
        /// </summary>
        public SeparatorCardItemPropertyContent GetContent()
        {
            return new SeparatorCardItemPropertyContent
            {
                LogicalLocation = LogicalLocation?.GetContent(),
                ColumnSpan = _columnSpan,
                RowSpan = _rowSpan,
                PlacementCondition = PlacementCondition,
                SeparatorText = SeparatorText,
                IsSeparatorLineVisible = IsSeparatorLineVisible
            };
        }
    }

    /// <summary>
    /// Data-only copy of the separator settings, carried in CardItemContent.SeparatorProperty.
    /// </summary>
    public class SeparatorCardItemPropertyContent
    {
        [CanBeNull] public LocationContent LogicalLocation { get; set; }

        public int ColumnSpan { get; set; }

        public int RowSpan { get; set; }

        public ItemPlacementCondition PlacementCondition { get; set; }

        public string SeparatorText { get; set; }

        public bool IsSeparatorLineVisible { get; set; }
    }


    internal class SeparatorCardItem : ICardItem, ICardElement
    {
        /// <summary>
        /// Minimum height of the element's wrapper grid.
        /// </summary>
        private const int RowHeight = 24;

        private static readonly Brush LineBrush = new SolidColorBrush(Color.FromRgb(145, 169, 200));

        private readonly TextBlock _textBlock;

        private readonly Rectangle _rectangle;

        public CardItemManager CardItemManager { get; }

        public CardItemType ItemType => CardItemType.Separator;

        public CardItemGroup Group { get; set; }

        public string ItemName => GetItemName();

        /// <summary>
        /// A separator has no name label and no editor, so both members return null.
        /// </summary>
        public TextBlock Name => null;

        public FrameworkElement Element { get; }

        public Control EditorElement => null;

        public SeparatorCardItemProperty SeparatorCardItemProperty { get; }

        public ILayoutProperty LayoutProperty => SeparatorCardItemProperty;

        public SeparatorCardItem(CardItemManager cardItemManager, [CanBeNull] SeparatorCardItemPropertyContent content = null)
        {
            CardItemManager = cardItemManager;
            SeparatorCardItemProperty = new SeparatorCardItemProperty(content);

            _textBlock = new TextBlock
            {
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 2, 0, 2)
            };

            _rectangle = new Rectangle
            {
                Fill = LineBrush,
                Height = 1,
                SnapsToDevicePixels = true,
                Margin = new Thickness(0, 2, 0, 2)
            };

            Element = CreateElement(_textBlock, _rectangle);

            UpdateControl();
        }

        /// <summary>
        /// The wrapper grid keeps the element at least 10 wide and RowHeight high even when both
        /// the text and the line are collapsed, with the stack centered vertically inside it.
        /// </summary>
        private static FrameworkElement CreateElement(TextBlock textBlock, Rectangle rectangle)
        {
            var sp = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2)
            };
            sp.Children.Add(textBlock);
            sp.Children.Add(rectangle);

            return new Grid
            {
                MinWidth = 10,
                MinHeight = RowHeight,
                Children = { sp }
            };
        }

        /// <summary>
        /// Returns the property only when T is a type it can be cast to, such as ILayoutProperty or
        /// ISeparatorProperty; otherwise it returns null.
        /// </summary>
        public T GetProperty<T>() where T : class
        {
            return SeparatorCardItemProperty as T;
        }

        public CardItemContent GetContent()
        {
            return new CardItemContent
            {
                Type = CardItemType.Separator,
                SeparatorProperty = SeparatorCardItemProperty.GetContent()
            };
        }

        /// <summary>
        /// Height is fixed, so the layout height methods below do nothing and the grid's MinHeight
        /// governs.
        /// </summary>
        public bool IsHeightExpandable()
        {
            return false;
        }

        public void Rearranged()
        {
        }

        public void SetMinHeight(int locatedRowSpan)
        {
        }

        public void SetHeight(double heightWithMargin)
        {
        }

        public void UpdateControl()
        {
            // Empty text collapses the text block so that it takes no vertical space; the line's
            // visibility is set independently.
            if (string.IsNullOrEmpty(SeparatorCardItemProperty.SeparatorText))
            {
                _textBlock.Text = string.Empty;
                _textBlock.Visibility = Visibility.Collapsed;
            }
            else
            {
                _textBlock.Text = SeparatorCardItemProperty.SeparatorText;
                _textBlock.Visibility = Visibility.Visible;
            }

            _rectangle.Visibility = SeparatorCardItemProperty.IsSeparatorLineVisible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Reads the displayed text, which matches the property only after UpdateControl has run;
        /// falls back to "区切り" when that text is empty.
        /// </summary>
        private string GetItemName()
        {
            if (!string.IsNullOrEmpty(_textBlock.Text))
                return _textBlock.Text;
            else
                return "区切り";
        }

        public string GetDumpInfo()
        {
            // For example, text "Notes" gives "(区切り:Notes)", and empty text gives "(区切り)".
            var s = string.IsNullOrEmpty(_textBlock.Text) ? "" : ":" + _textBlock.Text;
            return "(区切り" + s + ")";
        }
    }
}
