/*
 * Implements a modal dialog that asks how many records one page of a table should hold. OK accepts
 * only a whole number from 1 to RecordsPerPageMax and then stores it in RecordsInPage. Callers
 * read RecordsInPage and IsAllTable after ShowDialog returns true.
 */
using DataStructure;
using System.Windows;
using System.Windows.Controls;
using UiSupporting;
using UiSupporting.DataGrid;
using UtilitiesLib.Basic;

namespace Main.MainPanes.RecordList
{
    /// <summary>
    /// RecordCountSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class RecordCountSettingWindow : Window
    {
        /// <summary>
        /// Upper bound checked on OK and shown in the range text.
        /// </summary>
        private const int RecordsPerPageMax = 1000000;

        public int RecordsInPage { get; private set; }

        /// <summary>
        /// Read from the checkbox at each access; unchecked or indeterminate gives false.
        /// </summary>
        public bool IsAllTable => AllCheckBox.IsChecked.GetValueOrDefault();

        /// <summary>
        /// Lets the caller replace the description the constructor writes.
        /// </summary>
        public string DescriptionText
        {
            get => DescriptionTextBlock.Text;
            set => DescriptionTextBlock.Text = value;
        }

        public RecordCountSettingWindow(UiGlobal uiGlobal, ITable table, TablePage tablePage)
        {
            InitializeComponent();

            DescriptionTextBlock.Text = "「" + table.Name + "」テーブルの1ページ当たりのレコード数を設定します。";

            RangeTextBlock.Text = "(1 - " + RecordsPerPageMax.ToCommaString() + ")";

            // Nine characters fit the maximum written with separators, "1,000,000".
            CountTextBox.MaxLength = 9;
            CountTextBox.Text = tablePage.RecordsInPage.ToCommaString();

            Loaded += (a, b) =>
            {
                CountTextBox.Focus();
                CountTextBox.CaretIndex = CountTextBox.Text.Length;
                CountTextBox.SelectAll();
            };

            // Only refills the box with the default; nothing is stored until OK passes validation.
            InitButton.Click += (a, b) =>
            {
                CountTextBox.Text = PageControlPane.DefaultRecordsPerPage.ToCommaString();
            };

            // Each failed check shows a message, refocuses the box and leaves the dialog open;
            // RecordsInPage and DialogResult are set only for a value within 1 to
            // RecordsPerPageMax.
            OkButton.Click += (a, b) =>
            {
                if (!StringUtility.TryParseInt(CountTextBox.Text, out var value))
                {
                    uiGlobal.ShowMessage("レコード数を指定して下さい。");
                    CountTextBox.Focus();
                    return;
                }

                if (value < 1)
                {
                    uiGlobal.ShowMessage("レコード数は 1 以上を指定して下さい。");
                    CountTextBox.Focus();
                    return;
                }

                if (value > RecordsPerPageMax)
                {
                    uiGlobal.ShowMessage("レコード数は " + RecordsPerPageMax.ToCommaString() + " 以下を指定して下さい。");
                    CountTextBox.Focus();
                    return;
                }

                RecordsInPage = value;

                DialogResult = true;
                Close();
            };
        }
    }
}
