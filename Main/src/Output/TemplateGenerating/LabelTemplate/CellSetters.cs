/*
 * Sizes worksheet columns and rows so that their running total follows target positions in
 * millimetres. Each setter keeps a logical position, the target end of the next column or row, and
 * a real position, the sum of the sizes read back from the sheet. Each Add call sizes the next
 * column or row to the gap between the two, writes it at the current index, adds back what the
 * sheet actually kept and moves to the next index. Rounding error in one column or row is
 * therefore made up by the next one instead of piling up.
 */
using Aspose.Cells;
using System;

namespace Main.Output.TemplateGenerating.LabelTemplate {
	internal class CellColumnWidthSetter {

		private const double WidthPixPerMm = 3.597122302158273;

		private const int MinWidthPix = 3;
		private const int MaxWidthPix = 1790;

		private readonly Cells _cells;
		private readonly double _visualFactor;

		public double LogicalPositionMm { get; set; }
		public double RealPositionMm { get; private set; }
		public int Column { get; private set; }

		public CellColumnWidthSetter(Cells cells, double visualFactor) {
			_cells = cells;
			_visualFactor = visualFactor;
		}

		/// <summary>
		/// 論理座標 LogicalPositionMm を mm だけ進み、
		/// 列を作って、実座標 RealPositionMm を LogicalPositionMm に近づける。
		/// </summary>
		public bool SetAndAddColumnWidth(double mm) {
			// Zero or negative mm returns false and leaves both positions and the index unchanged.
			if (mm > 0) {
				this.LogicalPositionMm += mm;
				this.AddColumnWidth();
				return true;
			} else {
				return false;
			}
		}

		public void AddColumnWidth() {
			// With visualFactor 1, a 10 mm gap gives round(35.97) = 36 px; reading back 36 px adds
			// about 10.008 mm, so the next gap is 0.008 mm smaller. A zero or negative gap still
			// gives MinWidthPix.
			var w = GetWidthPix(this.LogicalPositionMm - this.RealPositionMm, _visualFactor);
			_cells.SetColumnWidthPixel(this.Column, w);

			var r = _cells.GetColumnWidthPixel(this.Column);
			this.RealPositionMm += GetWidthMm(r, _visualFactor);

			this.Column++;
		}

		/// <summary>
		/// Kept just below the width of MaxWidthPix pixels, so converting it back through
		/// GetWidthPix never rounds above MaxWidthPix.
		/// </summary>
		public static double GetMaxWidthMm(double visualFactor) =>
			GetWidthMm(MaxWidthPix, visualFactor) - 0.01;

		public static int GetWidthPix(double mm, double visualFactor) {
			var pix = (int)Math.Round(mm * WidthPixPerMm / visualFactor);
			return Math.Max(MinWidthPix, pix);
		}
		public static double GetWidthMm(int pix, double visualFactor) =>
			pix / WidthPixPerMm * visualFactor;

	}

	internal class CellRowHeightSetter {

		private const double HeightUnitPerMm = 2.919886167245765;
		private const double MinHeightUnit = 2;
		private const double HeightUnitStep = 0.05;

		private readonly Cells _cells;

		public double LogicalPositionMm { get; set; }
		public double RealPositionMm { get; private set; }
		public int Row { get; private set; }

		public CellRowHeightSetter(Cells cells) {
			_cells = cells;
		}

		/// <summary>
		/// 論理座標 LogicalPositionMm を mm だけ進み、
		/// 行を作って、実座標 RealPositionMm を LogicalPositionMm に近づける。
		/// </summary>
		public bool SetAndAddRowHeight(double mm) {
			if (mm > 0) {
				this.LogicalPositionMm += mm;
				this.AddRowHeight();
				return true;
			} else {
				return false;
			}
		}

		public void AddRowHeight() {
			var u = GetHeightUnit(this.LogicalPositionMm - this.RealPositionMm);
			_cells.SetRowHeight(this.Row, u);

			var r = _cells.GetRowHeight(this.Row);
			this.RealPositionMm += GetHeightMm(r);

			this.Row++;
		}

		public static readonly double MaxHeightMm = GetHeightMm(409) - 0.01;

		public static double GetHeightUnit(double mm) {
			// Snaps to multiples of HeightUnitStep: 10 mm gives 29.199 units, which is 583.98
			// steps, rounded to 584 steps, so 29.2 units; the result is never below MinHeightUnit.
			var u = Math.Round(mm * HeightUnitPerMm / HeightUnitStep) * HeightUnitStep;
			return Math.Max(MinHeightUnit, u);
		}
		public static double GetHeightMm(double unit) => unit / HeightUnitPerMm;
	}
}
