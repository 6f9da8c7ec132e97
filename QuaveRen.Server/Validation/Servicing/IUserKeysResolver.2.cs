/*
 * Gives validators the current user-context keys, expands user-context tokens in connection
 * strings, and evaluates model expressions.
 */
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server;
using QuaveRen.Server.Validation.Validators;

namespace QuaveRen.Server.Validation.Servicing
{
	public interface IUserKeysResolver
	{
		IEnumerable<string> GetUserContextKeys();
		string ConvertConnectionString(string connection);
		object ConvertUserExpression(Expression expression);
	}
}
