/*
 * WPF user control with no code-behind logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace Main.LayoutKeeping.FieldDisplay
{
    public partial class OrderHelpPane : UserControl
    {
        public OrderHelpPane()
        {
            // Builds the control's content from its XAML; without this call the pane shows
            // nothing.
            InitializeComponent();
        }
    }
}
