using System;
using System.Data.Common;
using QuaveRen.DataModel.SemanticModeling.Data;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
	/// <summary>
	/// Defines relational db connection capabilities.
	/// </summary>
	public interface IRelationalDbConnection : IDbConnection, IDisposable
	{
		/// <summary>
		/// Gets underlaying database name.
		/// </summary>
		string Database { get; }

		/// <summary>
		/// Gets version string.
		/// </summary>
		string ServerVersion { get; }

		/// <summary>
		/// Gets underlaying ADO.NET connection.
		/// </summary>
		System.Data.Common.DbConnection UnderlayingConnection { get; }
	}
}
