/*
 * Shows the unassigned license tokens one per line, with a copy menu and a reissue button that
 * awaits the given callback under a UI lock and wait cursor, then reloads tokens.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Main.Data;
using UiSupporting.UiUtilities;

namespace Main.License
{
    public partial class NoAssignLicenseWindow : Window
    {
        public NoAssignLicenseWindow(OwnerLicensesInfo licensesInfo, Func<Task<bool>> reissueTokens)
        {
            InitializeComponent();

            UpdateTokens(licensesInfo);

            // The copy item is enabled only while some text is selected.
            LicenseTokenTextBox.ContextMenu = MenuData.CreateContextMenu(new object[]
            {
                MenuData.MenuLeaf("コピー", LicenseTokenTextBox.Copy, () => LicenseTokenTextBox.SelectionLength > 0, null)
            });

            var uiLocker = new UiLocker(MainGrid, null, null);
            ReissueButton.Click += async (a, b) =>
            {
                using (uiLocker.Lock())
                using (ControlUtility.WaitCursor(new FrameworkElement[] { this, LicenseTokenTextBox, ReissueButton }))
                {
                    // On false the text stays as it was, and the using blocks still release the
                    // lock and cursor.
                    if (!await reissueTokens())
                    {
                        return;
                    }
                }

                // This re-reads the same licensesInfo instance, so new tokens appear only if the
                // callback updated that object.
                UpdateTokens(licensesInfo);
            };
        }

        private void UpdateTokens(OwnerLicensesInfo licensesInfo)
        {
            var tokens = licensesInfo.GetNoAssignLicenseTokens();
            LicenseTokenTextBox.Text = string.Join("\n", tokens);
        }
    }
}
