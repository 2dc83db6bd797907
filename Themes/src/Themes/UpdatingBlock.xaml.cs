using System.Windows;

namespace  Themes
{
    /// <summary>
    /// Interaction logic for UpdatingBlock.xaml
    /// </summary>
    public partial class UpdatingBlock
    {
        public UpdatingBlock()
        {
            // Until this runs, the named Rotate transform from the XAML is null.
            this.InitializeComponent();
        }
    }
}
