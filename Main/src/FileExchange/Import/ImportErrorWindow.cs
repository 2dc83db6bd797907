using System.Windows;
using System.Windows.Controls;

namespace Main.FileExchange.Import
{
    /// <summary>
    /// Lists the messages of the lines that could not be imported as they were.
    /// </summary>
    public class ImportErrorWindow : Window
    {
        public ImportErrorWindow(string[] errors)
        {
            Title = "インポートの解析エラー";
            Width = 520;
            Height = 360;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var panel = new DockPanel { Margin = new Thickness(8) };
            var closeButton = new Button { Content = "閉じる", MinWidth = 80, IsCancel = true, IsDefault = true, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            closeButton.Click += (sender, e) => Close();
            DockPanel.SetDock(closeButton, Dock.Bottom);
            panel.Children.Add(closeButton);
            panel.Children.Add(new TextBox
            {
                Text = string.Join("\n", errors),
                IsReadOnly = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            });
            Content = panel;
        }
    }
}
