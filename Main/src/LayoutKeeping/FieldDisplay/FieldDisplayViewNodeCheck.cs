/*
 * Node type used in Children lists, where its IsChecked decides which child bands are hidden.
 */
using DataStructure;

namespace Main.LayoutKeeping.FieldDisplay
{
	public class FieldDisplayViewNodeCheck : FieldDisplayViewNode
	{
	}
}
