/*
 * Resident state values: Run, Stop and Error, numbered 0 to 2.
 */
namespace Main.Resident {
	public enum ResidentStatus {
		Run,
		Stop,
		Error,
	}
}
