/*
 * FieldDisplayViewNode subtype that adds no members of its own.
 */
using DataStructure;

namespace Main.LayoutKeeping.FieldDisplay
{
	public class FieldDisplayViewNodeNoCheck : FieldDisplayViewNode
	{
	}
}
