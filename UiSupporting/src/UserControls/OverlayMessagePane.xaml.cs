/*
 * Shows a message over a target panel, either as an error or as an initializing notice, and hides
 * it while the mouse is over that panel or when IsShown is false. The attached properties pass
 * their values through change callbacks to the CLR properties and to UpdateTarget and
 * ShowOrHideMessage. MessageType and Message keep their own fields and do not read the properties
 * back. On Loaded a Runner starts a background loop that posts a dot animation to the dispatcher
 * once a second, but only while the pane is initializing with the default text. Unloaded stops
 * that loop through Exit.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace UiSupporting.UserControls
{
    public partial class OverlayMessagePane
    {
        public static readonly DependencyProperty MessageTypeProperty =
            DependencyProperty.RegisterAttached("MessageType", typeof(Type), typeof(OverlayMessagePane), new PropertyMetadata(OnMessageTypeChanged));

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.RegisterAttached("Message", typeof(string), typeof(OverlayMessagePane), new PropertyMetadata(OnMessageChanged));

        public static readonly DependencyProperty TargetProperty =
            DependencyProperty.RegisterAttached("Target", typeof(Panel), typeof(OverlayMessagePane), new PropertyMetadata(OnTargetChanged));

        /// <summary>
        /// IsShown defaults to true, so a pane with no binding is visible unless the mouse is over
        /// the target.
        /// </summary>
        public static readonly DependencyProperty IsShownProperty =
            DependencyProperty.RegisterAttached("IsShown", typeof(bool), typeof(OverlayMessagePane), new PropertyMetadata(true, IsShownChanged));

        public enum Type
            : int
        {
            Error = 0,
            Initializing = 1,
        }

        /// <summary>
        /// Default initializing text; Runner animates only messages that equal this text once
        /// trailing dots are trimmed.
        /// </summary>
        private const string InitializingMsg = "準備中";

        public Type MessageType
        {
            get { return _messageType; }
            set
            {
                _messageType = value;
                // Error gives a partly transparent border. Initializing makes the border opaque
                // and fills in the default text only when no message was set, so a custom message
                // is kept and is not animated.
                switch (value)
                {
                    case Type.Error:
                        {
                            MsgBorder.Opacity = 0.8;
                            break;
                        }
                    case Type.Initializing:
                        {
                            MsgBorder.Opacity = 1.0;
                            if (string.IsNullOrEmpty(Message))
                            {
                                Message = InitializingMsg;
                            }
                            break;
                        }
                    default:
                        {
                            throw new ArgumentOutOfRangeException(nameof(value), value, null);
                        }
                }
            }
        }

        public string Message
        {
            // Null reads back as an empty string, which lets Runner call TrimEnd on it without a
            // null check.
            get { return _message ?? ""; }
            // The text block is updated together with the field, so the displayed text always
            // matches the getter.
            set { MsgTextBlock.Text = _message = value; }
        }

        public UIElement Target
        {
            get { return GetValue(TargetProperty) as UIElement; }
            set { SetValue(TargetProperty, value); }
        }

        public bool IsShown
        {
            // Any stored value other than a boxed true reads as false.
            get { return true.Equals(GetValue(IsShownProperty)); }
            set { SetValue(IsShownProperty, true.Equals(value)); }
        }

        private Type _messageType;

        private string _message;
        private bool _mouseEntered;

        private Runner _runner;

        private static void OnMessageTypeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if ((sender as OverlayMessagePane) == null && e.NewValue is Type)
            {
                return;
            }

            ((OverlayMessagePane)sender).MessageType = (Type)e.NewValue;
        }

        /// <summary>
        /// Copies the bound value into Message; a null or non-string value clears the text block,
        /// and the getter then returns an empty string.
        /// </summary>
        private static void OnMessageChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var x = sender as OverlayMessagePane;
            if (x == null)
            {
                return;
            }

            x.Message = e.NewValue as string;
        }

        /// <summary>
        /// Moves the mouse handlers from the old panel to the new one; a value that is not a Panel
        /// counts as null.
        /// </summary>
        private static void OnTargetChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as OverlayMessagePane)?.UpdateTarget(e.OldValue as Panel, e.NewValue as Panel);
        }

        private static void IsShownChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as OverlayMessagePane)?.ShowOrHideMessage();
        }

        public OverlayMessagePane()
        {
            InitializeComponent();

            // Sets the initial look to Error (opacity 0.8) without touching the MessageType
            // attached property.
            MessageType = Type.Error;
            Loaded += PaneLoaded;
            Unloaded += PaneUnloaded;
        }

        private void PaneLoaded(object sender, RoutedEventArgs e)
        {
            ShowOrHideMessage();
            // A fresh Runner is created on load; PaneUnloaded stops and discards the previous one.
            _runner = new Runner(this);
        }

        private void PaneUnloaded(object sender, RoutedEventArgs e)
        {
            // Exit wakes the loop even when it is in an unbounded wait, so the background task
            // ends.
            _runner?.Exit();
            _runner = null;
        }

        private void UpdateTarget(Panel oldPanel, Panel newPanel)
        {
            if (oldPanel != null)
            {
                oldPanel.MouseEnter -= PaneMouseEnter;
                oldPanel.MouseLeave -= PaneMouseLeave;
            }

            if (newPanel != null)
            {
                // A panel with a null background is not hit-tested in its empty areas. A
                // transparent brush makes MouseEnter and MouseLeave fire anywhere over the panel.
                if (newPanel.Background == null)
                {
                    newPanel.Background = Brushes.Transparent;
                }

                newPanel.MouseEnter += PaneMouseEnter;
                newPanel.MouseLeave += PaneMouseLeave;
            }
        }

        private void PaneMouseEnter(object sender, MouseEventArgs e)
        {
            _mouseEntered = true;
            ShowOrHideMessage();
        }

        private void PaneMouseLeave(object sender, MouseEventArgs e)
        {
            _mouseEntered = false;
            ShowOrHideMessage();
        }

        private void ShowOrHideMessage()
        {
            // Hidden rather than Collapsed, so the pane keeps its layout space while the mouse is
            // over the target.
            if (!_mouseEntered && IsShown)
            {
                Visibility = Visibility.Visible;
            }
            else
            {
                Visibility = Visibility.Hidden;
            }
        }

        private class Runner
        {
            private readonly OverlayMessagePane _pane;

            public Runner(OverlayMessagePane pane)
            {
                _pane = pane;
                // The loop runs on a thread-pool thread; only the text change itself is sent to
                // the UI thread.
                Task.Run(UpdateMessage);
            }

            private void UpdateMessage()
            {
                int count = 0;
                for (;;)
                {
                    // Matches the default text followed by any number of dots, so each animated
                    // frame still qualifies and the animation keeps going; any other text or type
                    // stops it.
                    var needUpdate = _pane.MessageType == Type.Initializing
                                     && _pane.Message.TrimEnd('.') == InitializingMsg;
                    if (needUpdate)
                    {
                        // count is copied so the queued lambda uses the value of this pass and not
                        // a later one.
                        int c = count;
                        _pane.Dispatcher.BeginInvoke((Action)(()=>
                        {
                            UpdateMessageReal(c);
                        }));
                    }

                    lock (_lock)
                    {
                        if (!_isAlive)
                        {
                            break;
                        }

                        // While animating, the loop waits at most one second per frame. Otherwise
                        // it sleeps until Exit pulses the lock, and since nothing else pulses it,
                        // the animation does not restart on this runner.
                        if (needUpdate)
                        {
                            //update message
                            Monitor.Wait(_lock, 1000);
                        }
                        else
                        {
                            // do not send event
                            Monitor.Wait(_lock);
                        }

                        // Checked again after waking, so an Exit during the wait ends the loop
                        // before another update is posted.
                        if (!_isAlive)
                        {
                            break;
                        }
                    }

                    ++count;
                }
            }

            private void UpdateMessageReal(int count)
            {
                // Cycles through zero to four dots: count 7 gives 7 % 5 = 2, so two dots follow
                // the text.
                _pane.Message = InitializingMsg + string.Join("", Enumerable.Repeat('.', count % 5));
            }

            private readonly object _lock = new object();
            private bool _isAlive = true;

            public void Exit()
            {
                lock (_lock)
                {
                    // The flag is set under the lock before PulseAll, so the woken loop sees it
                    // when it rechecks.
                    _isAlive = false;
                    Monitor.PulseAll(_lock);
                }
            }
        }
    }
}
