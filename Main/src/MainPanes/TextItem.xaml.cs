using System.Windows.Controls;

namespace Main.MainPanes
{
    /// <summary>
    /// contains a prefix text with bold and the text after the prefix is normal in style
    /// </summary>
    public partial class TextItem : UserControl
    {
        public string PrefixText
        {
            get => PrefixTextBlock.Text;
            // A null value is stored as "", so reading it back gives empty text, not null.
            set => PrefixTextBlock.Text = value ?? "";
        }

        public string BodyText
        {
            get => BodyTextBlock.Text;
            set => BodyTextBlock.Text = value ?? "";
        }

        public TextItem()
        {
            // Creates the named text blocks that both properties read and write.
            InitializeComponent();
        }
    }
}
