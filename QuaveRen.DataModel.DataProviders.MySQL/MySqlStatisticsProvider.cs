using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;

namespace QuaveRen.DataModel.DataProviders.MySQL
{
    /// <summary>
    /// MySQL data source statistics provider.
    /// </summary>
    internal class MySqlStatisticsProvider : StatisticsProvider
    {
        public MySqlStatisticsProvider(SyntaxProvider syntaxProvider) : base(syntaxProvider)
        {
        }

        public override string GetSampleFormat(string serverVersion, string tableName, string tableAlias, TableType tableType, int rowCount)
        {
            // A rowCount of -1 samples every row; MySQL has no LIMIT for "all", so none is written.
            return rowCount < 0
                ? $"(SELECT * FROM {tableName}) {tableAlias}"
                : $"(SELECT * FROM {tableName} LIMIT {rowCount}) {tableAlias}";
        }
    }
}
