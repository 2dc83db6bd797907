/*
 * Shows a numbered drop target over a card item's rectangle on a canvas, labelled with its
 * one-based index. The constructor records the label's default look and places the pane on an
 * enlarged rectangle so the label always fits. In overlap mode it anchors the label to the
 * bottom-right corner. Contains tests a point against the label's on-screen area and, outside
 * overlap mode, against the whole item rectangle. SetActive switches between an emphasized label
 * style and the recorded defaults.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Main.Card.Item;

namespace Main.Card.ItemLayout.Modes;

public partial class FlowDestinationPane
{
    private static readonly Brush ActiveBackgroundBrush = Brushes.Black;

    private const double LabelWidthMin = 100;

    private const double LabelHeightMin = 50;

    private readonly Brush _defaultBackgroundBrush;

    private readonly FontWeight _defaultFontWeights;

    /// <summary>
    /// SetActive multiplies this captured starting scale instead of using a fixed value, so a
    /// non-default scale set in markup is kept.
    /// </summary>
    private readonly double _defaultScale;

    private readonly bool _isOverlapMode;

    private double X => (double)this.GetValue(Canvas.LeftProperty);

    private double Y => (double)this.GetValue(Canvas.TopProperty);

    internal Rect Rect { get; }

    internal ICardItem CardItem { get; }

    internal CardItemGroup ItemGroup { get; }

    internal int Index { get; }

    internal FlowDestinationPane(Rect rect, ICardItem cardItem, CardItemGroup cardItemGroup, int index, bool isOverlapMode)
    {
        this.InitializeComponent();

        this._defaultBackgroundBrush = this.LabelTextBlock.Background;
        this._defaultFontWeights = this.LabelTextBlock.FontWeight;
        this._defaultScale = this.LabelTransform.ScaleX;
        this._isOverlapMode = isOverlapMode;
        this.Rect = rect;
        this.CardItem = cardItem;
        this.ItemGroup = cardItemGroup;
        this.Index = index;
        // Index is zero-based, so index 0 is shown as "1".
        this.LabelTextBlock.Text = (index + 1).ToString();

        ItemLayoutWindow.SetRectOfCanvasElement(this, AdjustRect(rect, isOverlapMode));

        if (isOverlapMode)
        {
            this.LabelTextBlock.HorizontalAlignment = HorizontalAlignment.Right;
            this.LabelTextBlock.VerticalAlignment = VerticalAlignment.Bottom;
        }
    }

    /// <summary>
    /// Grows a rectangle narrower than 100 or shorter than 50 up to that minimum. Outside overlap
    /// mode the growth is split evenly so the centre stays put. In overlap mode all of it goes left
    /// and up, so the right and bottom edges stay fixed. Example: width 60 at X 200 becomes width
    /// 100 at X 180, or at X 160 in overlap mode.
    /// </summary>
    private static Rect AdjustRect(Rect rect, bool isOverlapMode)
    {
        if (rect.Width < LabelWidthMin)
        {
            if (isOverlapMode)
            {
                rect.X -= LabelWidthMin - rect.Width;
            }
            else
            {
                rect.X -= (LabelWidthMin - rect.Width) / 2;
            }

            rect.Width = LabelWidthMin;
        }

        if (rect.Height < LabelHeightMin)
        {
            if (isOverlapMode)
            {
                rect.Y -= LabelHeightMin - rect.Height;
            }
            else
            {
                rect.Y -= (LabelHeightMin - rect.Height) / 2;
            }

            rect.Height = LabelHeightMin;
        }

        return rect;
    }

    public bool Contains(Point point)
    {
        // The point is in canvas coordinates. Subtracting the pane's Canvas.Left and Top makes it
        // relative to the pane, and TranslatePoint then maps it into the label, including the
        // label's scale transform.
        var canvasOffset = new Point(point.X - this.X, point.Y - this.Y);
        var relative = this.TranslatePoint(canvasOffset, this.LabelTextBlock);

        // ラベルの判定は、画面上に表示されている Rect を基準に行います。
        if (0 <= relative.X && relative.X < this.LabelTextBlock.ActualWidth && 0 <= relative.Y && relative.Y < this.LabelTextBlock.ActualHeight)
        {
            return true;
        }

        if (this._isOverlapMode)
        {
            return false;
        }

        // Tested against the original Rect, not the enlarged rectangle used for placement, because
        // Rect is a struct and AdjustRect changed only a copy.
        return this.Rect.Contains(point);
    }

    public void SetActive(bool isActive)
    {
        double scale;
        if (isActive)
        {
            this.LabelTextBlock.Background = ActiveBackgroundBrush;
            this.LabelTextBlock.FontWeight = FontWeights.Bold;
            scale = this._defaultScale * 1.3;
            // Lifts the active pane above its siblings. ClearValue on deactivation removes the
            // local value instead of writing 0.
            this.SetValue(Panel.ZIndexProperty, 100);
        }
        else
        {
            this.LabelTextBlock.Background = this._defaultBackgroundBrush;
            this.LabelTextBlock.FontWeight = this._defaultFontWeights;
            scale = this._defaultScale;
            this.ClearValue(Panel.ZIndexProperty);
        }

        this.LabelTransform.ScaleX = scale;
        this.LabelTransform.ScaleY = scale;
    }
}
