/*
 * Holds two log file paths as settable string properties.
 */
namespace UiSupporting.Debuging {
	public class ClosedCommand {
		public string CtiLogPath { get; set; }
		public string SipLogPath { get; set; }
	}
}
