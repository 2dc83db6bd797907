/*
 * Shows a status message either as plain text or, when a link action is given, as a hyperlink that
 * runs that action; ClearMessage hides everything and drops the action. MessageChanged fires only
 * when the stored text actually changes. Pressing the close button clears the message and then
 * raises MessageClosed. The close button is visible only when both the per-message canClose flag
 * and the ShowCloseButton setting are true.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace UiSupporting.UserControls
{
    /// <summary>
    /// StatusMessageBlock.xaml 的互動邏輯
    /// </summary>
    public partial class StatusMessageBlock
    {
        private Action _linkAction;

        public string Message { get; private set; }

        public event EventHandler MessageChanged = (a, b) => { };

        public event EventHandler MessageClosed = (a, b) => { };

        private bool _canClose;

        private bool _canShowCloseButton;

        public StatusMessageBlock()
        {
            InitializeComponent();

            CloseButton.Click += CloseButtonClick;

            MessageHyperlink.Click += MessageHyperlinkClick;

            ClearMessage();
        }

        private void SetMessage(string msg)
        {
            // The comparison is made before assigning, so showing the same text twice raises
            // MessageChanged once, and clearing an already cleared block raises nothing because
            // null equals null.
            var isMsgChanged = msg != Message;

            Message = msg;

            if (isMsgChanged)
            {
                MessageChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void MessageHyperlinkClick(object sender, RoutedEventArgs e)
        {
            _linkAction?.Invoke();
        }

        private void CloseButtonClick(object sender, EventArgs e)
        {
            // Clearing first means MessageClosed handlers see Message as null.
            ClearMessage();
            MessageClosed.Invoke(this, EventArgs.Empty);
        }

        public void ClearMessage()
        {
            MainGrid.Visibility = Visibility.Hidden;
            _linkAction = null;
            SetMessage(null);
        }

        public void ShowMessage(string msg, Action linkAction = null, bool canClose = false)
        {
            // Both presenters are reset, so text from the previous message cannot stay visible
            // next to the new one.
            MessageTextBlock.Visibility = Visibility.Hidden;
            MessageTextBlock.Text = null;
            LinkTextBlock.Visibility = Visibility.Hidden;
            MessageHyperlink.Inlines.Clear();
            _linkAction = linkAction;
            _canClose = canClose;

            if (linkAction == null)
            {
                MessageTextBlock.Text = msg;
                MessageTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                MessageHyperlink.Inlines.Add(msg);
                LinkTextBlock.Visibility = Visibility.Visible;
            }

            UpdateCloseButton();

            MainGrid.Visibility = Visibility.Visible;
            SetMessage(msg);
        }

        public void ShowCloseButton(bool show)
        {
            _canShowCloseButton = show;
            UpdateCloseButton();
        }

        private void UpdateCloseButton()
        {
            // For example, ShowMessage with canClose true while ShowCloseButton(false) is in
            // effect keeps the button collapsed, and a later ShowCloseButton(true) reveals it.
            CloseButton.Visibility = _canClose && _canShowCloseButton ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
