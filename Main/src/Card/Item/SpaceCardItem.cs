/*
 * Defines the space card item, an empty placeholder that occupies layout cells without showing any
 * data. SpaceCardItemProperty holds its location, spans and placement condition, is built from and
 * saved to SpaceCardItemPropertyContent, and runs both span setters through CardItemProperty's
 * adjusters. The only visual is a dashed rounded outline, shown in design mode and hidden
 * otherwise so that the cell still keeps its room at run time. The item has no editor, no name
 * label and a fixed height.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using JetBrains.Annotations;

namespace Main.Card.Item
{
    internal class SpaceCardItemProperty : ILayoutProperty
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

        /// <summary>
        /// With null content the defaults are one column, one row and no placement condition; both
        /// spans pass through the adjusters.
        /// </summary>
        public SpaceCardItemProperty([CanBeNull] SpaceCardItemPropertyContent content)
        {
            LogicalLocation = Location.GetInstance(content?.LogicalLocation);
            ColumnSpan = content?.ColumnSpan ?? 1;
            RowSpan = content?.RowSpan ?? 1;
            PlacementCondition = content?.PlacementCondition ?? ItemPlacementCondition.None;
        }

        /// <summary>
        /// Copies the backing fields, so the saved spans are the adjusted ones; a null location
        /// stays null.
        /// </summary>
        public SpaceCardItemPropertyContent GetContent()
        {
            return new SpaceCardItemPropertyContent
            {
                LogicalLocation = LogicalLocation?.GetContent(),
                ColumnSpan = _columnSpan,
                RowSpan = _rowSpan,
                PlacementCondition = PlacementCondition
            };
        }
    }

    /// <summary>
    /// Data-only copy of the space settings, carried in CardItemContent.SpaceProperty.
    /// </summary>
    public class SpaceCardItemPropertyContent
    {
        [CanBeNull] public LocationContent LogicalLocation { get; set; }

        public int ColumnSpan { get; set; }

        public int RowSpan { get; set; }

        public ItemPlacementCondition PlacementCondition { get; set; }
    }

    internal class SpaceCardItem : ICardItem, ICardElement
    {
        private const int RowHeight = 24;

        private readonly Rectangle _rectangle;

        public CardItemManager CardItemManager { get; }

        public CardItemType ItemType => CardItemType.Space;

        public CardItemGroup Group { get; set; }

        public string ItemName => "スペース";

        public TextBlock Name => null;

        public FrameworkElement Element { get; }

        public Control EditorElement => null;

        public SpaceCardItemProperty SpaceCardItemProperty { get; }

        public ILayoutProperty LayoutProperty => SpaceCardItemProperty;

        public SpaceCardItem(CardItemManager cardItemManager, [CanBeNull] SpaceCardItemPropertyContent content = null)
        {
            CardItemManager = cardItemManager;
            SpaceCardItemProperty = new SpaceCardItemProperty(content);

            // The dash pattern is scaled by the stroke thickness, so with a thickness of 1 it
            // draws 4-unit dashes separated by 2-unit gaps.
            _rectangle = new Rectangle
            {
                Stroke = Brushes.Gray,
                StrokeThickness = 1,
                StrokeDashArray = DoubleCollection.Parse("4 2"),
                SnapsToDevicePixels = true,
                RadiusX = 5,
                RadiusY = 5,
                Margin = new Thickness(1)
            };

            Element = CreateElement(_rectangle);

            UpdateControl();
        }

        /// <summary>
        /// The grid's minimum size keeps the cell at least 10 by RowHeight even though the outline
        /// has no size of its own.
        /// </summary>
        private static FrameworkElement CreateElement(UIElement child)
        {
            return new Grid
            {
                MinWidth = 10,
                MinHeight = RowHeight,
                Children = { child }
            };
        }

        /// <summary>
        /// Returns the property only when T is a type it can be cast to, such as ILayoutProperty;
        /// otherwise it returns null.
        /// </summary>
        public T GetProperty<T>() where T : class
        {
            return SpaceCardItemProperty as T;
        }

        public CardItemContent GetContent()
        {
            return new CardItemContent
            {
                Type = CardItemType.Space,
                SpaceProperty = SpaceCardItemProperty.GetContent()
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

        /// <summary>
        /// Hidden rather than Collapsed keeps the outline's layout space; IsDesign is read only
        /// here, so UpdateControl must run again when design mode changes.
        /// </summary>
        public void UpdateControl()
        {
            var visibility = CardItemManager.IsDesign ? Visibility.Visible : Visibility.Hidden;
            _rectangle.Visibility = visibility;
        }

        public string GetDumpInfo()
        {
            return "(スペース)";
        }
    }
}
