/*
 * Confirms an admin-mode action. OK locks the main panel while the caller's RunFunc runs. Only a
 * true result closes the window with DialogResult true. Cancel simply closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using UiSupporting.UiUtilities;

namespace Main.License
{
    public partial class AdminModeProtectionWindow
    {
        private readonly UiLocker _locker;

        /// <summary>
        /// Must be set before OK is clicked, or invoking it throws.
        /// </summary>
        public Func<Task<bool>> RunFunc { get; set; }

        public AdminModeProtectionWindow()
        {
            InitializeComponent();
            _locker = new UiLocker(MainPanel, null, null);
            OkButton.Click += OkButtonClick;
            CancelButton.Click += (a,b) => Close();
        }

        private async void OkButtonClick(object sender, RoutedEventArgs e)
        {
            using (_locker.Lock())
            {
                if (!await RunFunc())
                    return;
            }
            DialogResult = true;

            Close();
        }
    }
}
