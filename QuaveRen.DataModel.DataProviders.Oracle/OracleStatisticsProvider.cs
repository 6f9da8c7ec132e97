using System.Globalization;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;

namespace QuaveRen.DataModel.DataProviders.Oracle
{
	/// <summary>
	/// Oracle data source statistics provider.
	/// </summary>
	internal class OracleStatisticsProvider : StatisticsProvider
	{
		public OracleStatisticsProvider(SyntaxProvider syntaxProvider) : base(syntaxProvider)
		{
		}

		public override string GetSampleFormat(string serverVersion, string tableName, string tableAlias, TableType tableType, int rowCount)
		{
			// Oracle limits rows with ROWNUM; a rowCount of -1 samples every row.
			return rowCount < 0
				? string.Format(CultureInfo.InvariantCulture, "(SELECT * FROM {0}) {1}", tableName, tableAlias)
				: string.Format(CultureInfo.InvariantCulture, "(SELECT * FROM {0} WHERE ROWNUM <= {2}) {1}", tableName, tableAlias, rowCount);
		}
	}
}
