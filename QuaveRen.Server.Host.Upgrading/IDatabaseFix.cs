/*
 * Contract for a change applied to a database through an open connection.
 */
using System.Data;

namespace QuaveRen.Server.Host.Upgrading
{
	internal interface IDatabaseFix
	{
		void Apply(IDbConnection connection);
	}
}
