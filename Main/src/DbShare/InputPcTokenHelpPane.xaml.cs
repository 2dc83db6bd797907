/*
 * WPF user control whose constructor only loads its XAML-defined content through
 * InitializeComponent.
 */
using System.Windows.Controls;


namespace Main.DbShare
{
    public partial class InputPcTokenHelpPane : System.Windows.Controls.UserControl
    {
        public InputPcTokenHelpPane() => this.InitializeComponent();
    }
}
