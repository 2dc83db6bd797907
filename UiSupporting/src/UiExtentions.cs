using System.Windows.Media;

namespace UiSupporting {
	/// <summary>
	/// Colour ↔ colour code (0xAARRGGBB) conversion, the form colours are saved in.
	/// </summary>
	public static class UiExtentions {
		public static uint GetColorCode(this Color color) {
			return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
		}

		public static Color GetColor(this uint colorCode) {
			return Color.FromArgb((byte)(colorCode >> 24), (byte)(colorCode >> 16), (byte)(colorCode >> 8), (byte)colorCode);
		}
	}
}
