using System.Globalization;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;

namespace QuaveRen.DataModel.DataProviders.MSSQL
{
    /// <summary>
    /// SQL Server data source statistics provider.
    /// </summary>
    internal class MsSqlStatisticsProvider : StatisticsProvider
    {
        public MsSqlStatisticsProvider(SyntaxProvider syntaxProvider) : base(syntaxProvider)
        {
        }

        public override string GetSampleFormat(string serverVersion, string tableName, string tableAlias, TableType tableType, int rowCount)
        {
            // SQL Server limits rows with TOP, known to every version; a rowCount of -1 samples
            // every row.
            return rowCount < 0
                ? string.Format(CultureInfo.InvariantCulture, "(SELECT * FROM {0}) {1}", tableName, tableAlias)
                : string.Format(CultureInfo.InvariantCulture, "(SELECT TOP {2} * FROM {0}) {1}", tableName, tableAlias, rowCount);
        }
    }
}
