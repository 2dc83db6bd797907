/*
 * Lets the user join a shared space either by typing a PC token or by picking a terminal from a
 * list. Each successful path sets exactly one of PcToken or TerminalId, sets DialogResult to true
 * and closes, so after the dialog returns true the caller reads whichever property was filled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using UiSupporting;

namespace Main.DbShare {
    /// <summary>
    /// 共有スペースに参加ウインドウ
    /// </summary>
    public partial class EnterShareSpaceWindow : Window {
        /// <summary>
        /// Set only by the token path; remains null when a terminal is chosen instead.
        /// </summary>
        public string PcToken { get; private set; }
        public WebApiCommon.License.TerminalId TerminalId { get; private set; }
        public string ShareSpaceName {
            get => ShareSpaceNameTextBlock.Text;
            set => ShareSpaceNameTextBlock.Text = value;
        }

        readonly UiSupporting.UiGlobal _uiGlobal;

        public EnterShareSpaceWindow(UiSupporting.UiGlobal uiGlobal, bool isPro, SelectingTerminalInfo[] terminalInfos) {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            // The terminal-picking group is usable only when isPro is true.
            ProSelectGroupBox.IsEnabled = isPro;
            UiSupporting.Behaviors.PlaceHolderBehavior.SetPlaceHolderText(PcTokenTextBox, "P-");
            PcNameComboEditor.ItemsSource = terminalInfos;

            EnterPcTokenButton.Click += EnterPcTokenButtonClick;
            EnterPcNameButton.Click += EnterPcNameButtonClick;
            CloseButton.Click += (a, b) => Close();
        }

        void EnterPcTokenButtonClick(object sender, RoutedEventArgs e) {
            // Null text becomes empty and is normalized before trimming, so whitespace-only input
            // fails the length check.
            var pcToken = UtilitiesLib.Basic.StringUtility.Normalize(PcTokenTextBox.Text ?? "").Trim();
            if (pcToken.Length == 0) {
                ShowMessageSafe("PCトークンを入力してください。");
                return;
            }
            PcToken = pcToken;
            // Only the two enter paths set this; closing through CloseButton leaves the result
            // false.
            DialogResult = true;
            Close();
        }

        void EnterPcNameButtonClick(object sender, RoutedEventArgs e) {
            if (!(PcNameComboEditor.SelectedItem is SelectingTerminalInfo terminalInfo)) {
                ShowMessageSafe("PCを選択してください。");
                return;
            }
            // An already-joined terminal is refused and the dialog stays open for another choice.
            if (terminalInfo.IsJoined) {
                ShowMessageSafe($"このPCは「{ShareSpaceName}」に参加済みです。");
                return;
            }
            TerminalId = terminalInfo.TerminalId;
            DialogResult = true;
            Close();
        }

        private void ShowMessageSafe(string msg) {
            _uiGlobal.ShowMessageSafe(msg, null, MessageBoxButton.OK);
        }
    }
}
