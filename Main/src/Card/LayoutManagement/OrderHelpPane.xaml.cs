/*
 * A WPF user control whose code only loads the content defined in its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Main.Card.LayoutManagement
{
    /// <summary>
    /// OrderHelpPane.xaml の相互作用ロジック
    /// </summary>
    public partial class OrderHelpPane : UserControl
    {
        public OrderHelpPane()
        {
            // Builds the XAML-defined children, so named elements stay null until this call has
            // run.
            InitializeComponent();
        }
    }
}
