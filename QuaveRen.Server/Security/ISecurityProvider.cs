using System.Collections.Generic;

namespace QuaveRen.Server.Security {
	/// <summary>
	/// Every call after CreateToken takes that token, so callers keep it until DisposeToken.
	/// GetAdminContext needs no token. FilterRoles returns the subset of the given roles that
	/// applies to the token's user.
	/// </summary>
	public interface ISecurityProvider {
		string CreateToken(string username, string password, string custom);
		bool ValidateToken(string token);
		void DisposeToken(string token);
		IEnumerable<IRole> FilterRoles(string token, IEnumerable<IRole> roles);
		UserDescription GetUserDescription(string token);
		UserContext GetUserContext(string token);
		UserContext GetAdminContext();
		IEnumerable<string> GetUserContextKeys();
		/// <summary>
		/// Generates a cache key salt (suffix) based on operation token and user context. This salt can then be added to a cache key prefix to produce a unique identifier for a cache entry for this user and operation.
		/// </summary>
		/// <param name="token">Operation token to retrieve a user context.</param>
		/// <returns>Cache key salt based on user's context. <see cref="string.Empty"/> if the user context information is not sufficient to generate a cache key salt.</returns>
		string GetCacheKeySalt(string token);
	}
}
