using System.Windows;
using System.Windows.Controls;
using UiSupporting;

namespace Main.License
{
    /// <summary>
    /// Shown after this PC released its licence: the token with which the licence can be taken on another PC.
    /// </summary>
    public class ReleaseResultWindow : Window
    {
        /// <summary>
        /// uiGlobal is not read here. The window shows the token only and keeps no licence state.
        /// </summary>
        public ReleaseResultWindow(UiGlobal uiGlobal, string licenseToken)
        {
            Title = "ライセンス解放";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            var tokenBox = new TextBox {Text = licenseToken ?? "", IsReadOnly = true, Width = 320, Margin = new Thickness(8)};
            var copyButton = new Button {Content = "コピー", Width = 80, Margin = new Thickness(4)};
            // This copies the box text, not licenseToken, so a null token puts an empty string on
            // the clipboard.
            copyButton.Click += (a, b) => Clipboard.SetText(tokenBox.Text);
            // OK is both default and cancel, so Enter and Esc each close the window.
            var okButton = new Button {Content = "OK", IsDefault = true, IsCancel = true, Width = 80, Margin = new Thickness(4)};
            okButton.Click += (a, b) => Close();

            var buttons = new StackPanel {Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(4)};
            buttons.Children.Add(copyButton);
            buttons.Children.Add(okButton);
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "ライセンスを解放しました。\n別のパソコンでは次のライセンストークンで PRO 版をご利用になれます。",
                Margin = new Thickness(8, 8, 8, 0),
            });
            panel.Children.Add(tokenBox);
            panel.Children.Add(buttons);
            Content = panel;
        }
    }
}
