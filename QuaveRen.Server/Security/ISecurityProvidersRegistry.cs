using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Security {
	/// <summary>
	/// Keys used below are the provider system names returned by GetProviderList.
	/// </summary>
	public interface ISecurityProvidersRegistry {
		/// <summary>
		/// Gets all <see cref="ISecurityProviderFactory"/> types registered in the current assembly.
		/// </summary>
		/// <returns>Collection of <see cref="Type"/> being derived <see cref="ISecurityProviderFactory"/>.</returns>
		IEnumerable<Type> GetRegisteredProviderFactories();

		/// <summary>
		/// Gets all <see cref="ISecurityProviderFactory"/> registered security providers
		/// </summary>
		/// <returns>A collection of key/value pairs: key - a provider system name, value - a security provider factory type</returns>
		IEnumerable<KeyValuePair<string, string>> GetProviderList();

		/// <summary>
		/// Gets or sets a system name of the default security provider.
		/// </summary>
		string CurrentProviderKey { get; set; }

		/// <summary>
		/// Creates an instance of <see cref="ISecurityProvider"/> using the default <see cref="ISecurityProviderFactory"/>.
		/// </summary>
		/// <returns>An instance of <see cref="ISecurityProvider"/>.</returns>
		ISecurityProvider CreateProvider();

		/// <summary>
		/// The parameterless overload takes neither a key nor settings, so those must come from the
		/// registry's own stored state.
		/// </summary>
		ISecurityProvider CreateCustomProvider();
		/// <summary>
		/// Builds the provider named by providerKey from the given settings rather than from saved
		/// ones.
		/// </summary>
		ISecurityProvider CreateCustomProvider(string providerKey, IDictionary<string, string> settings);

		/// <summary>
		/// Gets a collection of security provider settings.
		/// </summary>
		/// <param name="providerKey">Security provider system name.</param>
		/// <returns>IDictionary instance containing key/value pairs: key - setting system name, value - an instance of Setting class with a current setting and its properties.</returns>
		IDictionary<string, Setting> ReadSettings(string providerKey);

		/// <summary>
		/// Updates the value of a setting.
		/// </summary>
		/// <param name="providerKey">Security provider system name.</param>
		/// <param name="settingName">Security provider setting system name.</param>
		/// <param name="value">New value of the setting.</param>
		void SaveSetting(string providerKey, string settingName, string value);
	}
}
