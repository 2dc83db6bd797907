/*
 * Code-behind for a WPF user control whose visible content is defined in its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Main.ConditionalFormatting
{
    public partial class OrderHelpPane : UserControl
    {
        public OrderHelpPane()
        {
            // Builds the content from the markup; without this call the control stays empty.
            InitializeComponent();
        }
    }
}
