/*
 * Shared constants, read-only empty arrays, and length conversions between millimeters, inches and
 * screen pixels. Pixel conversions assume 96 pixels per inch and 25.4 millimeters per inch.
 */
using System;

namespace UtilitiesLib.Basic {
	public static class ConstData {
		public const string EmptyName = "(空白)";

        public const string CellMultiValueDelimiter = ", ";

		/// <summary>
		/// Example: 96 px gives 96 × 25.4 / 96 = 25.4 mm. MillimeterToPx reverses the calculation.
		/// </summary>
		public static double PxToMillimeter(this double px) { return px * 25.4 / 96; }
		public static double MillimeterToPx(this double mm) { return mm * 96 / 25.4; }
		public static double InchToMillimeter(double inch) { return inch * 25.4; }
		public static double MillimeterToInch(double mm) { return mm / 25.4; }

		/// <summary>
		/// Array.Empty returns one cached instance per element type, so these fields share that
		/// instance.
		/// </summary>
		public static readonly object[] EmptyObjects = Array.Empty<object>();
		public static readonly string[] EmptyStrings = Array.Empty<string>();
		public static readonly double[] EmptyDoubles = Array.Empty<double>();
		public static readonly long[] EmptyLongs = Array.Empty<long>();
		public static readonly int[] EmptyInts = Array.Empty<int>();
		public static readonly byte[] EmptyBytes = Array.Empty<byte>();
	}
}
