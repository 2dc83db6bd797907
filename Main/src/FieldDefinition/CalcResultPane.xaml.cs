/*
 * Shows the outcome of a calculation-field check as a message in a bordered box. Success is shown
 * with a green border and pale green background; errors use a red border and pale red background.
 * The pane is shown by either Show method and hidden by its close button or by Hide.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Infragistics.Windows.Ribbon;

namespace Main.FieldDefinition
{
    /// <summary>
    /// 計算フィールド検証結果ペイン
    /// </summary>
    public partial class CalcResultPane
    {
        /// <summary>
        /// 「チェック済み」ボーダーブラシ
        /// </summary>
        private static readonly Brush ResultBorderBrush = Brushes.Green;

        /// <summary>
        /// 「チェック済み」背景ブラシ
        /// </summary>
        private static readonly Brush ResultBackgroundBrush = new SolidColorBrush(Color.FromRgb(240, 255, 240));

        /// <summary>
        /// 「エラー」ボーダーブラシ
        /// </summary>
        private static readonly Brush ErrorBorderBrush = Brushes.Red;

        /// <summary>
        /// 「エラー」背景ブラシ
        /// </summary>
        private static readonly Brush ErrorBackgroundBrush = new SolidColorBrush(Color.FromRgb(255, 240, 240));

        /// <summary>
        /// 初期化
        /// </summary>
        public CalcResultPane()
        {
            InitializeComponent();
            // The close button routes to Hide, so closing only collapses the pane and a later Show
            // call brings it back.
            CloseButton.Click += (a, b) => Hide();
        }

        /// <summary>
        /// 結果を表示する
        /// </summary>
        /// <param name="msg"></param>
        public void ShowResult(string msg)
        {
            // Both Show methods write into the same text block, so a new call replaces whatever
            // message was shown before.
            MainTextBlock.Text = msg;
            MainBorder.BorderBrush = ResultBorderBrush;
            MainBorder.Background = ResultBackgroundBrush;
            // Setting the visibility last makes the pane appear only after its text and colours
            // are already set.
            Visibility = Visibility.Visible;
        }

        /// <summary>
        /// エラーを表示する
        /// </summary>
        /// <param name="msg"></param>
        public void ShowError(string msg)
        {
            MainTextBlock.Text = msg;
            MainBorder.BorderBrush = ErrorBorderBrush;
            MainBorder.Background = ErrorBackgroundBrush;
            Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 隠す
        /// </summary>
        public void Hide()
        {
            // Collapsed, rather than Hidden, frees the pane's layout space while it is not shown.
            Visibility = Visibility.Collapsed;
        }
    }
}
