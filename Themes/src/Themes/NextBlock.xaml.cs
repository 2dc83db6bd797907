/*
 * Code-behind for a WPF user control whose visual content is declared in its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Themes
{
    /// <summary>
    /// Interaction logic for NextBlock.xaml
    /// </summary>
    public partial class NextBlock : UserControl
    {
        public NextBlock()
        {
            // Loads the XAML-declared content; named elements stay null until this call runs.
            this.InitializeComponent();
        }
    }
}
