using System.Windows;

#pragma warning disable 612
#pragma warning disable 618

namespace UiSupporting.UserControls {
    public partial class DragOverPopup {

        private readonly FrameworkElement _baseElement;
        private readonly System.Windows.Media.Animation.Storyboard _rectangleStoryboard;

        /// <summary>
        /// The popup is placed relative to baseElement, so all offsets below are in its
        /// coordinates; AllowDrop is enabled here so the element receives drag events.
        /// </summary>
        public DragOverPopup(FrameworkElement baseElement) {
            InitializeComponent();
            baseElement.AllowDrop = true;
            _baseElement = baseElement;
            MainPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
            MainPopup.PlacementTarget = baseElement;

            _rectangleStoryboard = (System.Windows.Media.Animation.Storyboard)MainPopup.Resources["RectangleStoryboard"];
            // Begin then Pause leaves the storyboard started so later Resume and Pause calls have
            // something to control.
            _rectangleStoryboard.Begin();
            _rectangleStoryboard.Pause();
        }

        public void Show(FrameworkElement targetElement, DragEventArgs e, Rect? subRect = null) {
            Point pt = targetElement.TranslatePoint(new Point(0, 0), _baseElement);
            // Drop targets that refuse the drag get a dimmed, still outline.
            bool isEnabled = e.Effects != DragDropEffects.None;
            Show(pt, targetElement.RenderSize, isEnabled, subRect);
        }
        private void Show(Point point, Size size, bool isEnabled, Rect? subRect) {
            MainRectangle.Opacity = isEnabled ? 1.0 : 0.3;
            Rect baseRect = new Rect(_baseElement.RenderSize);
            Rect rect = new Rect(point, size);
            // Clipping to the base element keeps the outline inside it when the target is partly
            // scrolled out.
            rect.Intersect(baseRect);
            if (rect.IsEmpty) {
                Hide();
                return;
            }
            double lineWidth = MainRectangle.StrokeThickness;

            // The outline is widened by the stroke on every side so it surrounds the target
            // instead of covering its edge; a 2 px stroke on a 100 x 40 target gives a 104 x 44
            // rectangle offset by -2, -2.
            MainPopup.HorizontalOffset = rect.X - lineWidth;
            MainPopup.VerticalOffset = rect.Y - lineWidth;
            MainRectangle.Width = rect.Width + lineWidth * 2;
            MainRectangle.Height = rect.Height + lineWidth * 2;

            if (isEnabled) {
                if (subRect.HasValue) {
                    Rect sr = subRect.Value;
                    // subRect is relative to the target; adding the stroke width moves it past the
                    // outline's offset.
                    SubRectangle.Margin = new Thickness(sr.X + lineWidth, sr.Y + lineWidth, lineWidth, lineWidth);
                    SubRectangle.Width = sr.Width;
                    SubRectangle.Height = sr.Height;
                    SubRectangle.Visibility = Visibility.Visible;
                } else {
                    SubRectangle.Visibility = Visibility.Hidden;
                }
                _rectangleStoryboard.Resume();
            } else {
                SubRectangle.Visibility = Visibility.Hidden;
                _rectangleStoryboard.Pause();
            }
            MainPopup.IsOpen = true;
        }
        public void Hide() {
            MainPopup.IsOpen = false;
            _rectangleStoryboard.Pause();
        }
    }
}
