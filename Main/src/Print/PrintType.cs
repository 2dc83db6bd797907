/*
 * Print kinds; Table is the only member, with value 0.
 */
namespace Main.Print {
	public enum PrintType {
		Table
	}
}
