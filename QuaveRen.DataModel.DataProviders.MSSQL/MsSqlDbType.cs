using System.Data;

namespace QuaveRen.DataModel.DataProviders.MSSQL
{
	/// <summary>
	/// SQL Server types the schema provider treats specially. Binary, Char and NChar equal their
	/// SqlDbType values, the provider type of a schema table column; the CLR types SqlClient does
	/// not map get the SQL Server system type ids, outside SqlDbType's range.
	/// </summary>
	internal enum MsSqlDbType
	{
		Binary = SqlDbType.Binary,
		Char = SqlDbType.Char,
		NChar = SqlDbType.NChar,
		HierarchyId = 128,
		Geometry = 129,
		Geography = 130
	}
}
