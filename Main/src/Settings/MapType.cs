/*
 * Selectable map services numbered 1 to 5, plus Custom at 99, each Name-labeled.
 */
using CommonData;

namespace Main.Settings {
	public enum MapType {
		[Name("Googleマップ")]
		Google = 1,
		[Name("Yahoo!地図")]
		Yahoo = 2,
		[Name("MapFan")]
		MapFan = 3,
		[Name("Mapion")]
		Mapion = 4,
		[Name("goo地図")]
		Goo = 5,
		[Name("[カスタム]")]
		Custom = 99,
	}
}
