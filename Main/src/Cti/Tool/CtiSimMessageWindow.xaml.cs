using System.Windows;

namespace Main.Cti.Tool
{
    /// <summary>
    /// Shown by the simulator when the number holds no digit.
    /// </summary>
    public partial class CtiSimMessageWindow : Window
    {
        public CtiSimMessageWindow()
        {
            InitializeComponent();
            OkButton.Click += (sender, args) => Close();
        }
    }
}
