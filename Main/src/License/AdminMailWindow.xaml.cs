/*
 * Shows the license owner's email address. When the window loads, it asks the license window for
 * the email and shows a wait cursor with the text box disabled until the answer arrives. If no
 * email comes back, the window closes itself.
 */
using System.Windows;
using Main.Net;
using UiSupporting;
using UtilitiesLib;

namespace Main.License
{
    public partial class AdminMailWindow
    {
        private readonly LicenseWindow _licenseWindow;

        public AdminMailWindow(UiGlobal uiGlobal, LicenseWindow licenseWindow)
        {
            InitializeComponent();
            _licenseWindow = licenseWindow;
            ChangeButton.Visibility = Visibility.Collapsed;
            ChangeButton.Click += (a,b) => new WebPageHelper(uiGlobal).OpenFunctionRequest("email_change");
            CloseButton.Click += (a,b) => Close();
            Loaded += WindowLoaded;
        }

        private async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Detaches itself so the lookup runs only once, even if Loaded fires again.
            Loaded -= WindowLoaded;

            using (WaitCursor())
            {
                var email = await _licenseWindow.GetOwnerEmail();
                if (email == null)
                {
                    Close();
                    return;
                }
                EmailTextBox.Text = email;
            }
        }

        /// <summary>
        /// Saves the current cursor first; disposing the returned Disposer restores it and
        /// re-enables the text box, so the using block undoes both even when returning early.
        /// </summary>
        private Disposer WaitCursor()
        {
            var old = Cursor;
            Cursor = System.Windows.Input.Cursors.Wait;
            EmailTextBox.IsEnabled = false;
            return new Disposer(() =>
            {
                Cursor = old;
                EmailTextBox.IsEnabled = true;
            });
        }
    }
}
