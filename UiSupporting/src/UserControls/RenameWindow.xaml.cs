/*
 * Asks for a name in a modal dialog. The OK button passes the text to the optional check function
 * and closes with a true DialogResult only if the check accepts it. On first load the text box
 * gets keyboard focus with its text selected.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace UiSupporting.UserControls
{
    /// <summary>
    /// RenameWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class RenameWindow : Window
    {
        public RenameWindow(Func<string, bool> checkFunc)
        {
            InitializeComponent();

            // A null checkFunc accepts any text, while a rejecting one leaves the dialog open.
            // Setting DialogResult requires the window to have been shown with ShowDialog.
            OkButton.Click += (sender, args) =>
            {
                // check
                if (checkFunc != null && !checkFunc(NameText))
                {
                    return;
                }

                DialogResult = true;
                Close();
            };

            Loaded += WindowLoaded;
        }

        public string Label
        {
            get { return LabelTextBlock.Text; }
            set { LabelTextBlock.Text = value; }
        }

        public string NameText
        {
            get { return NameTextBox.Text; }
            set { NameTextBox.Text = value; }
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Detached at once so the focus setup runs on the first load only.
            Loaded -= WindowLoaded;

            Action action = () =>
            {
                if (NameText != null)
                {
                    NameTextBox.CaretIndex = NameText.Length;
                }

                NameTextBox.SelectAll();
                Keyboard.Focus(NameTextBox);
            };
            // this is to set focus again after the context menu closed
            Dispatcher.BeginInvoke(action, DispatcherPriority.Loaded);
        }
    }
}
