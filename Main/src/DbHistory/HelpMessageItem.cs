/*
 * Holds a help link's label text and the message it shows.
 */
namespace Main.DbHistory {
	public class HelpMessageItem {
		public string Label { get; set; }
		public string Message { get; set; }
	}
}
