/*
 * Declares a single way to obtain a diagnostics configuration.
 */
namespace QuaveRen.Server.Remoting.Diagnostics {
	public interface IConfigurationProvider {
		DiagnosticsConfiguration OpenConfiguration();
	}
}
