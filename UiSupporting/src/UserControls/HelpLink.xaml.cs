/*
 * Renders a help marker: text shown as a hyperlink, optionally followed by a spacer and a
 * clickable question-mark area. Clicking that area runs the action from SetAction, or otherwise
 * opens and closes the tooltip built by SetHelp or SetContent. While the tooltip is open, a
 * handler on the host window closes it after any left press in that window, and closing the
 * tooltip removes that handler again. Hovering the question area swaps two rectangles and
 * recolours the hyperlink, and the leave handler restores the colour captured in the constructor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using UiSupporting.UiUtilities;

namespace UiSupporting.UserControls
{
    [ContentProperty("Text")]
    public partial class HelpLink : UserControl
    {
        /// <summary>
        /// Text is the content property, so inline XAML content is assigned here.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(HelpLink), new PropertyMetadata(null, OnTextChanged));

        /// <summary>
        /// UpdateVisibility runs only from the Text and Append change callbacks, so until one of
        /// them fires, the spacer and question area keep the visibility they have in XAML.
        /// </summary>
        public static readonly DependencyProperty AppendProperty = DependencyProperty.Register("Append", typeof(bool), typeof(HelpLink), new PropertyMetadata(false, OnAppendChanged));

        private static readonly Brush HelpHyperlinkHoverBrush = System.Windows.Media.Brushes.Red;

        public string HelpMessage { get; private set; }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public bool Append
        {
            get { return (bool)GetValue(AppendProperty); }
            set { SetValue(AppendProperty, value); }
        }

        private ToolTip _toolTip;
        private Action _clickAction;

        private static void OnTextChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            HelpLink helpLink = (HelpLink)obj;
            string text = args.NewValue as string;
            // A null new value is ignored, so clearing Text leaves the previous inlines on screen.
            if (text != null)
            {
                helpLink.HelpHyperlink.Inlines.Clear();
                helpLink.HelpHyperlink.Inlines.Add(text);
                helpLink.UpdateVisibility();
            }
        }
        private static void OnAppendChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            HelpLink helpLink = (HelpLink)obj;
            helpLink.UpdateVisibility();
        }
        private void UpdateVisibility()
        {
            Visibility visibility = this.Append ? Visibility.Visible : Visibility.Collapsed;
            this.SpaceRectangle.Visibility = visibility;
            this.QuestionGrid.Visibility = visibility;
        }
        public HelpLink()
        {
            InitializeComponent();

            // Captured once, before any hover, so MouseLeave can restore it; a Foreground set on
            // the hyperlink later is replaced by this brush on the next leave.
            Brush helpHyperlinkBrush = HelpHyperlink.Foreground;

            // The control and its inner parts are kept out of keyboard focus and tab order, so
            // only the mouse can use it.
            IsTabStop = false;
            Focusable = false;
            HelpTextBlock.Focusable = false;
            HelpHyperlink.Focusable = false;

            QuestionPanel.Cursor = Cursors.Hand;

            QuestionPanel.MouseEnter += (a, b) =>
            {
                BaseRectangle.Visibility = Visibility.Collapsed;
                HoverRectangle.Visibility = Visibility.Visible;
                HelpHyperlink.Foreground = HelpHyperlinkHoverBrush;
            };
            QuestionPanel.MouseLeave += (a, b) =>
            {
                BaseRectangle.Visibility = Visibility.Visible;
                HoverRectangle.Visibility = Visibility.Collapsed;
                HelpHyperlink.Foreground = helpHyperlinkBrush;
            };
            QuestionPanel.PreviewMouseLeftButtonDown += HelpHyperlinkPreviewMouseLeftButtonDown;

            // A disabled control stays visible but is drawn at 25% opacity.
            IsEnabledChanged += (a, b) => this.Opacity = IsEnabled ? 1.0 : 0.25;
            // Hiding the control closes an open tooltip so it is not left floating without its
            // owner.
            IsVisibleChanged += (a, b) =>
            {
                if (_toolTip == null)
                { return; }
                if (IsVisible)
                { return; }
                _toolTip.IsOpen = false;

            };

            PreviewKeyDown += (sender, args) =>
            {
                if(_toolTip == null)
                { return; }

                // Escape is marked handled only when a tooltip exists, even if that tooltip is
                // already closed.
                if (args.Key == Key.Escape)
                { args.Handled = true; _toolTip.IsOpen = false; }
            };
        }
        /// <summary>
        /// A click action takes precedence over the tooltip; with neither set, the click does
        /// nothing.
        /// </summary>
        private void HelpHyperlinkPreviewMouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            if (_clickAction != null)
            {
                _clickAction();
            }
            else if (_toolTip != null)
            {
                _toolTip.IsOpen = !_toolTip.IsOpen;
            }
        }
        public void SetHelp(string msg)
        {
            // Each call builds a new tooltip that replaces any earlier one; SetContent leaves
            // HelpMessage unchanged.
            this.HelpMessage = msg;
            _toolTip = new ToolTip()
            {
                Content = msg
            };
            _toolTip.Opened += ToolTipOpened;
            _toolTip.Closed += ToolTipClosed;
        }
        public void SetContent(object content)
        {
            _toolTip = new ToolTip()
            {
                Content = content
            };
            _toolTip.Opened += ToolTipOpened;
            _toolTip.Closed += ToolTipClosed;
        }
        public void SetAction(Action action)
        {
            _clickAction = action;
        }
        private void ToolTipOpened(object sender, RoutedEventArgs e)
        {
            // If no window is found, no window handler is attached and the tooltip stays open
            // until it is toggled, the control is hidden or Escape is pressed.
            Window window = ControlUtility.FindWindow(this);
            if (window != null)
            {
                window.PreviewMouseLeftButtonDown += WindowPreviewMouseLeftButtonDown;
            }
        }
        private void ToolTipClosed(object sender, RoutedEventArgs e)
        {
            Window window = ControlUtility.FindWindow(this);
            if (window != null)
            {
                window.PreviewMouseLeftButtonDown -= WindowPreviewMouseLeftButtonDown;
            }
        }
        private void WindowPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_toolTip == null)
            { return; }
            Action async = () =>
            {
                _toolTip.IsOpen = false;
            };
            // Closing is posted to the dispatcher rather than done here, so it runs after the
            // current press has finished routing, including the question area's own toggle.
            this.Dispatcher.BeginInvoke(async, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
