/*
 * Start offset and length of a helper line; both stay NaN until set, and a NaN or negative Offset
 * reads as invalid.
 */
namespace Main.Card.Item.Layouter {
	/// <summary>
	/// ActiveBorderの北辺の線(上下2条)から直角方向に延びた線である補助線の、起点座標と長さ
	/// </summary>
	internal class RectSubInfo {
		public bool IsValid => Offset >= 0;
		public double Offset { get; set; } = double.NaN;
		public double Length { get; set; } = double.NaN;
	}
}
