using System.Linq;
using DataStructure;
using System.Windows;
using System.Windows.Controls;
using UiSupporting;
using UiSupporting.UiUtilities;

namespace Main.TableManagement
{
    /// <summary>
    /// Step of the new-table wizard that asks for the table's name (Back / Next through the window stack).
    /// </summary>
    public class TableNameWindow : Window
    {
        private readonly UiGlobal _uiGlobal;
        private readonly TextBox _nameTextBox;

        /// <summary>
        /// Trimmed, so surrounding spaces are not part of the name and a blank entry counts as
        /// empty.
        /// </summary>
        public string TableName => _nameTextBox.Text.Trim();

        public TableNameWindow(UiGlobal uiGlobal, bool canBack, string tableName, WindowTransitionStack windowTransitionStack)
        {
            _uiGlobal = uiGlobal;
            Title = "新規テーブル";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            // A null name starts the box empty.
            _nameTextBox = new TextBox {Text = tableName ?? "", Width = 300, Margin = new Thickness(8)};
            var backButton = new Button {Content = "< 戻る", Width = 80, Margin = new Thickness(4)};
            var nextButton = new Button {Content = "次へ >", IsDefault = true, Width = 80, Margin = new Thickness(4)};
            var cancelButton = new Button {Content = "キャンセル", IsCancel = true, Width = 80, Margin = new Thickness(4)};
            // Back shows only when the caller allows it and the stack can go back; with no stack
            // it stays hidden, so its handler never runs on null.
            backButton.Visibility = canBack && windowTransitionStack?.CanBack == true ? Visibility.Visible : Visibility.Collapsed;
            backButton.Click += (a, b) => windowTransitionStack.Back();
            nextButton.Click += (a, b) =>
            {
                if (!CheckName())
                    return;
                // With no stack the name is accepted and the window closes. If the next step
                // reports false, the window stays open.
                if (windowTransitionStack == null || windowTransitionStack.RunNextAction(this))
                    Close();
            };
            cancelButton.Click += (a, b) => Close();

            var buttons = new StackPanel {Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(4)};
            buttons.Children.Add(backButton);
            buttons.Children.Add(nextButton);
            buttons.Children.Add(cancelButton);
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock {Text = "テーブル名:", Margin = new Thickness(8, 8, 8, 0)});
            panel.Children.Add(_nameTextBox);
            panel.Children.Add(buttons);
            Content = panel;

            // Focus is set on Loaded because the text box cannot take focus before it is shown.
            Loaded += (a, b) => _nameTextBox.Focus();
        }

        private bool CheckName()
        {
            var name = TableName;
            if (string.IsNullOrEmpty(name))
            {
                _uiGlobal.ShowMessage("テーブル名を入力して下さい。", Title, MessageBoxButton.OK, this);
                return false;
            }

            var db = _uiGlobal.Db;
            using (db.BeginAccessLock())
            {
                // The comparison is exact and case-sensitive against the stored names, so names
                // differing only in case are both accepted.
                if (db.GetTables().Any(table => table.Name == name))
                {
                    _uiGlobal.ShowMessage("同じ名前のテーブルが既にあります。", Title, MessageBoxButton.OK, this);
                    return false;
                }
            }
            return true;
        }
    }
}
