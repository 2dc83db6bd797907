/*
 * A user control that shows one message string, given when it is constructed.
 */
using System.Windows.Controls;

namespace Main.FieldDefinition
{
	public partial class FieldMessagePane : UserControl
	{
		public FieldMessagePane(string msg)
		{
			InitializeComponent();
			MsgTextBlock.Text = msg;
		}
	}
}
