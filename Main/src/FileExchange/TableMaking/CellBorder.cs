/*
 * Reports which of a cell's four sides have a border, reading the borders of the style returned by
 * GetDisplayStyle and treating any line style other than None as present.
 */
using Aspose.Cells;

namespace Main.FileExchange.TableMaking
{
	internal class CellBorder
	{
		public bool HasLeft   => _borders[BorderType.LeftBorder].LineStyle != CellBorderType.None;
		public bool HasRight  => _borders[BorderType.RightBorder].LineStyle != CellBorderType.None;
		public bool HasTop    => _borders[BorderType.TopBorder].LineStyle != CellBorderType.None;
		public bool HasBottom => _borders[BorderType.BottomBorder].LineStyle != CellBorderType.None;

		readonly BorderCollection _borders;

		public CellBorder( Cell cell )
		{
			_borders = cell.GetDisplayStyle().Borders;
		}
	}
}
