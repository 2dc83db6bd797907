/*
 * Record-selection layout content that adds only a static HasFieldOrder, fixed to null, to the
 * base table layout content.
 */
using Main.LayoutKeeping;

namespace Main.Parts.RecordSelection
{
	public class RecordSelectionLayoutContent : TableLayoutBaseContent
	{
		public static readonly bool? HasFieldOrder = null;
	}
}
