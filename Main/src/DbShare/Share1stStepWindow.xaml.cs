/*
 * Presents the first step of sharing as three choices: get a space, show a PC token, or join by
 * admin email. Each button records its choice in Result and closes the window. Closing it any
 * other way leaves Result as None.
 */
using System.Windows;
using UiSupporting;

namespace Main.DbShare
{
    public partial class Share1stStepWindow : Window
    {
        public enum ResultType
        {
            /// <summary>
            /// Stays the value when the window is closed without pressing any of the three buttons.
            /// </summary>
            None,
            GetSpace,
            ShowPcToken,
            JoinByAdminEmail,
        }
        
        public ResultType Result { get; private set; }

        public Share1stStepWindow(UiGlobal uiGlobal)
        {
            InitializeComponent();
            // Starts unchecked every time the window opens.
            PcBrokenCheckBox.IsChecked = false;
            // The help link opens a fixed usage page through UiGlobal.
            UsageHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.dbsoft.example/_share/"));
            GetSpaceButton.Click += GetSpaceButtonClick;
            IssueTokenButton.Click += IssueTokenButtonClick;
            JoinByEmailButton.Click += JoinByEmailButtonClick;
        }

        private void GetSpaceButtonClick(object sender, RoutedEventArgs e)
        {
            Result = ResultType.GetSpace;
            Close();
        }

        private void IssueTokenButtonClick(object sender, RoutedEventArgs e)
        {
            Result = ResultType.ShowPcToken;
            Close();
        }

        private void JoinByEmailButtonClick(object sender, RoutedEventArgs e)
        {
            Result = ResultType.JoinByAdminEmail;
            Close();
        }
    }
}
