/*
 * Dialog that picks how many values of a multi-value field to export. Count encodes the choice as
 * 0 for the first item only, a positive number for a fixed count, or -1 for all values. The getter
 * reads the radio buttons and the setter checks the matching one. OK checks the fixed count before
 * closing with DialogResult true.
 */
using System.Windows;
using UiSupporting;

namespace Main.FileExchange.Export
{
    /// <summary>
    /// Interaction logic for MultiValueCountWindow.xaml
    /// </summary>
    public partial class MultiValueCountWindow
    {
        /// <summary>
        /// uiGlobal
        /// </summary>
        private readonly UiGlobal _uiGlobal;

        /// <summary>
        /// 出力する個数。-1：すべて出力、0：出力しない
        /// </summary>
        public int Count
        {
            get
            {
                // The radio buttons are checked in order: first-only, fixed count, then all.
                if (FirstItemOnlyRadioButton.IsChecked == true)
                {
                    return 0;
                }

                if (FixCountRadioButton.IsChecked == true)
                {
                    return GetFixCount();
                }

                if (AllRadioButton.IsChecked == true)
                {
                    return -1;
                }

                // If no radio button is checked, the result is the same as first-only.
                return 0;
            }
            set
            {
                // The two special values are handled first; every other value goes to the range
                // checks below.
                switch (value)
                {
                    case 0:
                        FirstItemOnlyRadioButton.IsChecked = true;
                        return;

                    case -1:
                        AllRadioButton.IsChecked = true;
                        return;
                }

                // Positive values select the fixed count and fill in the number. Other negatives,
                // such as -5, fall through to first-only.
                if (value > 0)
                {
                    FixCountRadioButton.IsChecked = true;
                    FixCountInput.Value = value;
                    return;
                }

                // FirstItemOnly
                FirstItemOnlyRadioButton.IsChecked = true;
            }
        }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="uiGlobal"></param>
        public MultiValueCountWindow(UiGlobal uiGlobal)
        {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            // The input accepts 1 to 9999 as an int, with 3 as the starting value.
            FixCountInput.Mask = "{number:1-9999}";
            FixCountInput.ValueType = typeof(int);
            FixCountInput.Value = 3;
            // Typing in the count box selects the fixed-count option automatically.
            FixCountInput.TextChanged += (a, b) => FixCountRadioButton.IsChecked = true;

            // 決定
            OkButton.Click += OkButtonClick;
        }


        /// <summary>
        /// 個数を取得する
        /// </summary>
        /// <returns></returns>
        private int GetFixCount()
        {
            // The value is converted through its text form. A null or unparseable value becomes 0.
            var maskedValue = FixCountInput.Value;
            var text = maskedValue?.ToString() ?? "";
            int.TryParse(text, out var a);
            return a;
        }

        /// <summary>
        /// 決定
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // 個数が入力されているか
            if (FixCountRadioButton.IsChecked == true)
            {
                // Both an invalid masked value and a count of 0 from failed parsing are rejected,
                // and the dialog stays open.
                if (!FixCountInput.IsValueValid || GetFixCount() <= 0)
                {
                    _uiGlobal.ShowMessage("個数が不正です。");
                    return;
                }
            }

            // 完了
            DialogResult = true;
            // DialogResult is set to true before Close, so the caller's ShowDialog returns true.
            Close();
        }
    }
}
