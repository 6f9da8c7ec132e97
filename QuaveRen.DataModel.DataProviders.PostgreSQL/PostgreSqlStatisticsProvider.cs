using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;

namespace QuaveRen.DataModel.DataProviders.PostgreSQL
{
    /// <summary>
    /// PostgreSQL data source statistics provider.
    /// </summary>
    internal class PostgreSqlStatisticsProvider : StatisticsProvider
    {
        public PostgreSqlStatisticsProvider(SyntaxProvider syntaxProvider) : base(syntaxProvider)
        {
        }

        public override string GetSampleFormat(string serverVersion, string tableName, string tableAlias, TableType tableType, int rowCount)
        {
            // A rowCount of -1 samples every row; PostgreSQL spells that LIMIT ALL.
            var limit = rowCount < 0 ? "ALL" : rowCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return $"(SELECT * FROM {tableName} LIMIT {limit}) {tableAlias}";
        }
    }
}
