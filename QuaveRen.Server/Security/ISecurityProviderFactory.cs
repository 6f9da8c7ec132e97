using System.Collections.Generic;

namespace QuaveRen.Server.Security {
	/// <summary>
	/// Provides factory methods for <see cref="ISecurityProvider"/>.
	/// </summary>
	/// <remarks>
	/// This interface must be implemented by each developer of custom a SecurityProvider.
	/// </remarks>
	public interface ISecurityProviderFactory {
		/// <summary>
		/// Gets a list of supported settings. This method is used by a user interface during the SecurityProvider configuration to determine input controls.
		/// </summary>
		/// <returns>A collection of setting names.</returns>
		IEnumerable<string> GetSupportedSettings();

		/// <summary>
		/// Creates a new custom SecurityProvider.
		/// </summary>
		/// <param name="settings">Parameters for a new <see cref="ISecurityProvider"/>.</param>
		/// <remarks>
		/// This method overload is used to create a ISecurityProvider based on user-defined parameters.
		/// </remarks>
		/// <returns>An instance of <see cref="ISecurityProvider"/>. Null is not valid.</returns>
		ISecurityProvider Create(IDictionary<string, string> settings);
	}
}
