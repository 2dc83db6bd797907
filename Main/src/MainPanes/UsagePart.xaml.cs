/*
 * Fills a pane with step buttons that open web pages, plus a list of news entries. The constructor
 * wires the step buttons to _webPage and _uiGlobal, but those fields are only assigned in
 * Initialize, so Initialize must run before any step button is clicked. Initialize shows red error
 * text when no news info exists and a gray placeholder when the data has no items. Otherwise it
 * adds one ButtonTool per item. Labels shaped like "[prefix]body" have their shown content
 * replaced by a TextItem once the button loads.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Infragistics.Windows.Ribbon;
using Main.Data;
using Main.Net;
using UiSupporting;
using UiSupporting.UiUtilities;
using WebApiCommon.News;

namespace Main.MainPanes
{
    /// <summary>
    /// 「使用方法」パート固定部.
    /// </summary>
    public partial class UsagePart
    {
        #region property

        public GroupBox FixHeightGroupBox => UsageGroupBox;

        #endregion

        #region private member

        private UiGlobal _uiGlobal;

        private WebPageHelper _webPage;

        #endregion

        public UsagePart()
        {
            InitializeComponent();
            Step0Button.Click += (a, b) => _webPage.OpenRoot();
            Step1Button.Click += (a, b) => _uiGlobal.JumpWebPage("https://www.vendor.example/_cti_setup/");
            Step2Button.Click += (a, b) => _webPage.OpenFirstStep();
            Step4Button.Click += (a, b) => _webPage.OpenShareStep();
            Step3Button.Click += (a, b) => _webPage.OpenHelp();

        }

        public void Initialize(UiGlobal uiGlobal)
        {
            _uiGlobal = uiGlobal;
            _webPage = new WebPageHelper(uiGlobal);
            var children = InfoPanel.Children;
            if (AppData.ExistsNewsInfo() == false)
            {
                children.Add(new TextBlock()
                {
                    Text = "取得エラー（インターネット接続を確認して下さい）",
                    Margin = new Thickness(4),
                    Foreground = Brushes.Red,
                });
                return;
            }
            var data = AppData.GetNewsInfo();
            // IsEmpty treats null data, null Items and a zero-length Items array alike.
            if (IsEmpty(data))
            {
                children.Add(new TextBlock()
                {
                    Text = "(なし)",
                    Margin = new Thickness(4),
                    Foreground = Brushes.Gray,
                });
                return;
            }
            foreach (var item in data.Items)
            {
                var buttonTool = CreateButtonTool(item.Label);
                // Each iteration captures its own item, so every button opens the Url of its own
                // entry.
                buttonTool.Click += (a, b) => _webPage.JumpWebPage(item.Url);
                children.Add(buttonTool);
            }
        }

        private static ButtonTool CreateButtonTool(string label)
        {
            var button = new ButtonTool()
            {
                Content = label,
            };
            // parts is null when the label is empty or doesn't match the pattern, and then the
            // plain label stays as content.
            var parts = SplitToParts(label);
            if (parts != null)
            {
                // The swap waits for Loaded because the ContentPresenter only exists once the
                // template is applied. If none is found, the plain label remains.
                button.Loaded += (a, b) =>
                {
                    var presenter = button.GetDescendantFromType<ContentPresenter>(false);
                    if (presenter != null)
                    {
                        presenter.Content = CreateItemContent(parts);
                    }
                };
            }
            return button;
        }

        /// <summary>
        /// Expects at least two entries, prefix first. SplitToParts always returns exactly two or
        /// null.
        /// </summary>
        private static TextItem CreateItemContent(string[] parts)
        {
            return new TextItem()
            {
                PrefixText = parts[0],
                BodyText = parts[1],
            };
        }

        /// <summary>
        /// The pattern needs a bracketed prefix without inner brackets at the start and a non-empty
        /// body. For example, "[Info] New release" gives prefix "Info" and body " New release".
        /// </summary>
        private static readonly Regex LabelSplitRegex = new Regex("^" +
            @"\[(?<prefix>[^\[\]]+)\]" +
            "(?<body>.+)" +
            "$", RegexOptions.Compiled);

        private static string[] SplitToParts(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return null;
            }
            var match = LabelSplitRegex.Match(label);
            if (match.Success)
            {
                var prefix = match.Groups["prefix"].Value;
                // Only the body is trimmed, so " New release" becomes "New release", while the
                // prefix keeps any spaces inside its brackets.
                var body = match.Groups["body"].Value.Trim();
                return new[] { prefix, body };
            }
            return null;
        }

        private static bool IsEmpty(NewsInfo newsInfo)
        {
            return newsInfo == null || newsInfo.Items == null || (newsInfo.Items.Length == 0);
        }

        /// <summary>
        /// Calls to this method are dropped unless the DEBUG symbol is defined where it is called.
        /// </summary>
        [Conditional("DEBUG")]
        private void VerifyInitialize()
        {
        }
    }
}
