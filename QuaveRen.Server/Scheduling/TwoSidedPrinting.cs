/*
 * Three printing modes numbered 0 to 2; OneSided is the default.
 */
namespace QuaveRen.Server.Scheduling {
	public enum TwoSidedPrinting {
		OneSided,
		LongEdge,
		ShortEdge
	}
}
