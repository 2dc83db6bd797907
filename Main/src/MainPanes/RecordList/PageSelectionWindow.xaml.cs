/*
 * Implements a modal dialog that asks for a page number shown one-based, from 1 to the last page.
 * It checks the number on OK and returns it zero-based in Page.
 */
using System.Windows;
using System.Windows.Controls;
using UiSupporting;
using UiSupporting.DataGrid;
using UtilitiesLib.Basic;

namespace Main.MainPanes.RecordList
{
    /// <summary>
    /// PageSelectionWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PageSelectionWindow : Window
    {
        public int Page { get; private set; }

        public PageSelectionWindow(UiGlobal uiGlobal, TablePage tablePage)
        {
            InitializeComponent();

            // GetMaxPage is the zero-based last page, so adding one gives the highest number
            // shown; max page 9 allows 1 to 10.
            var last = tablePage.GetMaxPage() + 1;

            DescriptionTextBlock.Text = "指定ページへ移動 (1 - " + last.ToCommaString() + ")";
            PageTextBox.Text = (tablePage.CurrentPage + 1).ToCommaString();

            Loaded += (a, b) =>
            {
                PageTextBox.Focus();
                PageTextBox.CaretIndex = PageTextBox.Text.Length;
                PageTextBox.SelectAll();
            };

            // Unparsable or out-of-range input shows a message and keeps the dialog open with
            // focus back in the box; only valid input sets Page and closes with DialogResult true.
            OkButton.Click += (a, b) =>
            {
                if (!StringUtility.TryParseInt(PageTextBox.Text, out var value))
                {
                    uiGlobal.ShowMessage("ページを指定して下さい。");
                    PageTextBox.Focus();
                    return;
                }

                if (value < 1)
                {
                    uiGlobal.ShowMessage("ページは 1 以上を指定して下さい。");
                    PageTextBox.Focus();
                    return;
                }

                if (value > last)
                {
                    uiGlobal.ShowMessage("ページは " + last.ToCommaString() + " 以下を指定して下さい。");
                    PageTextBox.Focus();
                    return;
                }

                // Converts back to the zero-based page PageControlPane expects; input 1 gives page
                // 0.
                Page = value - 1;

                DialogResult = true;
                Close();
            };
        }

    }
}
