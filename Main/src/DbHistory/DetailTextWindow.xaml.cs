/*
 * Shows text in a window with a close button, and ContentText reads and writes the text box
 * directly.
 */
using System.Windows;

namespace Main.DbHistory
{
    /// <summary>
    /// DetailTextWindow.xaml にコード ビハインドを指定します。
    /// </summary>
    public partial class DetailTextWindow : Window
    {
        public string ContentText
        {
            set => ContentTextBox.Text = value;
            get => ContentTextBox.Text;
        }

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        public DetailTextWindow()
        {
            InitializeComponent();
            CloseButton.Click += (a, b) => Close();
        }
    }
}
