namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
	/// <summary>
	/// Predefined names of ADO.NET data providers.
	/// </summary>
	public static class DataProviderNames
	{
		/// <summary>
		/// The OLEDB provider uses OLEDB .NET assembly to bypass native OLEDB client to connect to database sources. 
		/// </summary>
		public const string OleDbSqlProvider = "SQLOLEDB.1";

		/// <summary>
		/// The OLEDB provider uses OLEDB .NET assembly to bypass native OLEDB client to connect to database sources. 
		/// </summary>
		public const string OleDbJetProvider = "MICROSOFT.JET.OLEDB.4.0";

		/// <summary>
		/// OLEDB 12.0 provider name
		/// </summary>
		public const string OleDbAccess12Provider = "MICROSOFT.ACE.OLEDB.12.0";

		/// <summary>
		/// The OLEDB provider uses OLEDB .NET assembly to bypass native OLEDB client to connect to database sources. 
		/// </summary>
		public const string OleDbOracleProvider = "MSDAORA.1";

		/// <summary>
		/// The MySql provider uses native MySql GPL client to connect to database. This client supports server versions: 4.1, 5.0, 5.1 and 5.5.
		/// </summary>
		public const string MySqlProvider = "MYSQL";

		/// <summary>
		/// The Oracle provider uses native Oracle client to connect to database. This client supports server versions: 9, 10, 11 and 12.
		/// </summary>
		public const string OracleProvider = "ORACLE";

		/// <summary>
		/// The SQLite provider uses SQLite .NET assembly to bypass native SQLite client to connect to database sources. It supports SQLite version above 3.X.
		/// </summary>
		public const string SQLiteProvider = "SQLITE";

		/// <summary>
		/// The SqlClient provider uses Microsoft SQL .NET assembly to bypass native SqlClient client to connect to database sources. 
		/// </summary>
		public const string SqlClientProvider = "SQLCLIENT";

		/// <summary>
		/// The PostgreSQL provider uses native PostgreSQL .NET client to connect to database sources. 
		/// </summary>
		public const string PostgreSqlProvider = "POSTGRESQL";

		/// <summary>
		/// Provider name with no description here. Like the other names in this class, it is an
		/// uppercase constant string that is compared against configured provider names, so
		/// changing its text changes which configured providers match it.
		/// </summary>
		public const string CtreeAceProvider = "CTREE";
	}
}
