/*
 * Builds SQLite row-sample expressions for statistics gathering, passing the supplied syntax
 * provider to the base provider.
 */
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;

namespace QuaveRen.DataModel.DataProviders.SQLite
{
    /// <summary>
    /// SQLite Data Source statistics provider
    /// </summary>
    internal class SQLiteStatisticsProvider : StatisticsProvider
    {
        public SQLiteStatisticsProvider(SyntaxProvider syntaxProvider) : base(syntaxProvider)
        {
        }
        public override string GetSampleFormat(string serverVersion, string tableName, string tableAlias, TableType tableType, int rowCount)
        {
            // Version and table type are ignored and names are inserted verbatim; e.g. table t,
            // alias s, 100 rows gives (SELECT * FROM t LIMIT 100) s.
            return $"(SELECT * FROM {tableName} LIMIT {rowCount}) {tableAlias}";
        }
    }
}
