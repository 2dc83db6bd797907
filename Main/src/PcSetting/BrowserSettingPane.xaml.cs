/*
 * Lets the user pick a browser type, per-browser argument text and a custom executable path, and
 * converts between those controls and a PcSettingBrowserContent. Initialize must run first: it
 * caches the installed-browser list that both panel dimming and validation read, and it wires the
 * path picker. UpdateControls pushes stored content into the controls. CheckSetting then validates
 * the selection and writes the chosen type into the check context. GetContent reads that type back
 * from the context rather than from the radio buttons, so it depends on a prior successful
 * CheckSetting with the same context.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using CommonData;
using Microsoft.Win32;
using UiSupporting;
using UtilitiesLib.Net;

namespace Main.PcSetting {
    /// <summary>
    /// BrowserSettingPane.xaml の相互作用ロジック
    /// </summary>
    public partial class BrowserSettingPane : IPcSettingPane {
        /// <summary>
        /// Filled by Initialize and null until then, so SetPanelEnable and CheckSetting throw
        /// ArgumentNullException from Contains if called earlier.
        /// </summary>
        private BrowserType[] _installedBrowsers;


        public string DisplayName => MainGroupBox.Header.ToString();

        public bool HideArgs {
            get { return GetHideArgs(); }
            set { SetHideArgs(value); }
        }


        public BrowserSettingPane() {
            InitializeComponent();
        }


        /// <summary>
        /// Only the Edge grid is read as the state of every argument control, which holds because
        /// SetHideArgs always sets them together.
        /// </summary>
        private bool GetHideArgs() {
            return EdgeArgsGrid.Visibility != System.Windows.Visibility.Visible;
        }

        private void SetHideArgs(bool hide) {
            // Collapsed rather than Hidden, so the hidden argument rows also give up their layout
            // space.
            var visibility = hide ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            EdgeArgsGrid.Visibility = visibility;
            ChromeArgsGrid.Visibility = visibility;
            FirefoxArgsGrid.Visibility = visibility;
            OperaArgsGrid.Visibility = visibility;
            CustomArgsTextBlock.Visibility = visibility;
            CustomArgsTextBox.Visibility = visibility;
        }

        public void Initialize(UiGlobal uiGlobal) {
            Initialize(uiGlobal.BrowserAccess);
        }

        public void Initialize(BrowserAccess browserAccess) {
            _installedBrowsers = browserAccess.GetInstalledBrowsers();

            // Browsers not in the installed list get a disabled panel at half opacity; OsStandard
            // and Custom have no panel here and are never dimmed.
            SetPanelEnable(EdgePanel, BrowserType.Edge);
            SetPanelEnable(ChromePanel, BrowserType.Chrome);
            SetPanelEnable(FirefoxPanel, BrowserType.Firefox);
            SetPanelEnable(OperaPanel, BrowserType.Opera);

            // The handler is attached on each call to Initialize.
            CustomPathButton.Click += CustomPathButtonClick;
        }

        private void SetPanelEnable(StackPanel panel, BrowserType type) {
            bool isInstalled = _installedBrowsers.Contains(type);
            panel.IsEnabled = isInstalled;
            panel.Opacity = isInstalled ? 1.0 : 0.5;
        }

        public void UpdateControls(PcSettingContent content) {
            // Null content or a null Browser falls back to a fresh default content, so every
            // control is still reset; missing options show as empty text, and the Type goes
            // through SetBrowserType as is.
            var browserContent = content?.Browser ?? new PcSettingBrowserContent();

            SetBrowserType(browserContent.Type);
            EdgeArgsTextBox.Text = browserContent.EdgeOption?.Args ?? string.Empty;
            ChromeArgsTextBox.Text = browserContent.ChromeOption?.Args ?? string.Empty;
            FirefoxArgsTextBox.Text = browserContent.FirefoxOption?.Args ?? string.Empty;
            OperaArgsTextBox.Text = browserContent.OperaOption?.Args ?? string.Empty;
            CustomPathTextBox.Text = browserContent.CustomOption?.Path ?? string.Empty;
            CustomArgsTextBox.Text = browserContent.CustomOption?.Args ?? string.Empty;
        }

        /// <summary>
        /// The explicit interface member forwards to the internal CheckSetting, which the simple
        /// window also calls directly.
        /// </summary>
        string IPcSettingPane.CheckSetting(PcSettingCheckContext context) {
            return CheckSetting(context);
        }

        public void GetContent(PcSettingContent content, PcSettingCheckContext checkContext) {
            // Options are rebuilt for every browser, not just the selected one, so arguments typed
            // for other browsers are kept.
            content.Browser = new PcSettingBrowserContent {
                Type = checkContext.BrowserType,
                EdgeOption = GetOptions(EdgeArgsTextBox),
                ChromeOption = GetOptions(ChromeArgsTextBox),
                FirefoxOption = GetOptions(FirefoxArgsTextBox),
                OperaOption = GetOptions(OperaArgsTextBox),
                CustomOption = GetOptions(CustomArgsTextBox, CustomPathTextBox)
            };
        }

        /// <summary>
        /// Path stays null for the four named browsers, which pass no path box; an option that
        /// IsEmpty rejects is stored as null, and UpdateControls later shows that as empty text.
        /// </summary>
        private static PcSettingBrowserOptionContent GetOptions(TextBox argsTextBox, TextBox pathTextBox = null) {
            var options = new PcSettingBrowserOptionContent {
                Args = argsTextBox?.Text,
                Path = pathTextBox?.Text
            };

            if (options.IsEmpty()) {
                return null;
            }

            return options;
        }

        private void SetBrowserType(BrowserType browserType) {
            // Each known type checks exactly one radio button; any other value, such as an
            // undefined integer cast to BrowserType, throws ArgumentOutOfRangeException.
            switch (browserType) {
                case BrowserType.OsStandard:
                    OsStandardRadioButton.IsChecked = true;
                    break;

                case BrowserType.Edge:
                    EdgeRadioButton.IsChecked = true;
                    break;

                case BrowserType.Chrome:
                    ChromeRadioButton.IsChecked = true;
                    break;

                case BrowserType.Firefox:
                    FirefoxRadioButton.IsChecked = true;
                    break;

                case BrowserType.Opera:
                    OperaRadioButton.IsChecked = true;
                    break;

                case BrowserType.Custom:
                    CustomRadioButton.IsChecked = true;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(browserType), browserType, null);
            }
        }

        private BrowserType? GetBrowserType() {
            // Buttons are tested in a fixed order and the first checked one wins; IsChecked is
            // bool?, so == true treats an indeterminate null as unchecked, and null is returned
            // when nothing is checked.
            if (OsStandardRadioButton.IsChecked == true) {
                return BrowserType.OsStandard;
            }

            if (EdgeRadioButton.IsChecked == true) {
                return BrowserType.Edge;
            }

            if (ChromeRadioButton.IsChecked == true) {
                return BrowserType.Chrome;
            }

            if (FirefoxRadioButton.IsChecked == true) {
                return BrowserType.Firefox;
            }

            if (OperaRadioButton.IsChecked == true) {
                return BrowserType.Opera;
            }

            if (CustomRadioButton.IsChecked == true) {
                return BrowserType.Custom;
            }

            return null;
        }

        private void CustomPathButtonClick(object sender, System.Windows.RoutedEventArgs e) {
            var dialog = new OpenFileDialog {
                Title = "使用するブラウザの選択",
                Filter = "実行ファイル (*.exe)|*.exe"
            };

            // ShowDialog returns bool?, so cancelling gives false or null and leaves the current
            // path untouched.
            if (dialog.ShowDialog() != true) {
                return;
            }

            CustomPathTextBox.Text = dialog.FileName;
        }

        internal string CheckSetting(PcSettingCheckContext checkContext) {
            var type = GetBrowserType();
            if (type == null) {
                return "使用するブラウザを選択して下さい。";
            }

            // This is written before the install and path checks, so the context holds the
            // selection even when a message is returned.
            checkContext.BrowserType = type.Value;

            // OsStandard needs no install check, and Custom needs a non-empty path instead; for
            // example, Chrome selected but absent from _installedBrowsers returns its name
            // followed by the not-installed message.
            if (type != BrowserType.OsStandard && type != BrowserType.Custom) {
                if (!_installedBrowsers.Contains(type.Value)) {
                    return type.Value.GetName() + " はインストールされていません。";
                }
            }
            else if (type == BrowserType.Custom)
            {
                // Only emptiness is checked here, not whether the file exists.
                if (string.IsNullOrEmpty(CustomPathTextBox.Text))
                {
                    return "ブラウザのパスを指定して下さい。";
                }
            }

            return null;
        }

        /// <summary>
        /// The interface's Visibility is mapped onto the control's own Visibility property.
        /// </summary>
        System.Windows.Visibility IPcSettingPane.Visibility {
            get { return Visibility; }
            set { Visibility = value; }
        }
    }
}
