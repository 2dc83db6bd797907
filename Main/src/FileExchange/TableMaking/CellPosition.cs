/*
 * Identifies a cell on a GridDesktop worksheet by sheet and location, with value equality over
 * sheet index, column and row, so positions can be compared or used as keys. Get maps a client
 * point to a cell, corrected for merged ranges.
 */
using Aspose.Cells.GridDesktop;
using Main.Tools;
using System.Drawing;

namespace Main.FileExchange.TableMaking
{
	internal class CellPosition
	{
		public Worksheet    Sheet     { get; }
		public CellLocation Location  { get; }

		public CellPosition( Worksheet sheet, CellLocation location )
		{
			Sheet     = sheet;
			Location  = location;
		}

		public static CellPosition Get( GridDesktop desktop, Point point )
		{
			var sheet = desktop.GetActiveWorksheet();
			var location = sheet.GetCellLocationByClientPoint(point);
			var correctedLocaton = AsposeCellsUtility.GetMergeCorrectionLocation(location, sheet);
			// A null corrected location makes Get return null instead of a position.
			if ( correctedLocaton == null )
				return null;

			return new CellPosition(sheet, correctedLocaton);
		}

		public override bool Equals( object obj )
		{
			if ( !(obj is CellPosition other) )
				return false;

			return other.Sheet.Index == Sheet.Index && other.Location.Column == Location.Column && other.Location.Row == Location.Row;
		}

		public override int GetHashCode()
		{
			// Column is shifted 8 bits and row 16; for sheet 1, column 2, row 3 this gives 1 + 512
			// + 196608 = 197121.
			return Sheet.Index + (Location.Column << 8) + (Location.Row << 16);
		}
	}
}
