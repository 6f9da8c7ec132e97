/*
 * Narrows the relational model's registered provider factories for the management UI, returning a
 * new dictionary without the blocked keys.
 */
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.Server.Management.Controls {

	internal static class DataProviderRegistry {

		/// <summary>
		/// Gets available provider factories.
		/// </summary>
		public static IDictionary<string, DataProviderFactory> GetAvailableProviderFactories() {
			// Matching is exact and case-sensitive, so only the key "SQLITE" is removed.
			List<string> forbiddenProviders = new List<string> { "SQLITE" };
			return QuaveRen.DataModel.SemanticModeling.RelationalModel.DataProviderRegistry.GetRegisteredProviderFactories()
				.Where(pair => !forbiddenProviders.Contains(pair.Key))
				.ToDictionary(pair => pair.Key, pair => pair.Value);
		}
	}
}
