using System.Collections.Generic;

using QuaveRen.DataModel.SemanticModeling.Definition;


namespace QuaveRen.Server.Validation.Servicing
{
	/// <summary>
	/// Provides methods for obtaining user context keys.
	/// </summary>
	public interface IUserKeysResolver
	{
		/// <summary>
		/// Returns enumeration of context keys.
		/// </summary>
		/// <returns>List of context keys.</returns>
		IEnumerable<string> GetUserContextKeys();

        /// <summary>
        /// Processes data source connect string.
        /// </summary>
        /// <param name="connection">Original connect string.</param>
        /// <returns>Converted connect string.</returns>
        string ConvertConnectionString(string connection);

        /// <summary>
        /// Converts runtime model expression in user expression.
        /// </summary>
        /// <param name="expression">Runtime expression.</param>
        /// <returns>User expression.</returns>
        object ConvertUserExpression(Expression expression);
	}
}
