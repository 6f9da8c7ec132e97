using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.DataProviders.MSSQL
{
    /// <summary>
    /// Syntax provider for SQL Server; the base defaults ([name] identifiers, @name parameters,
    /// 128-character identifiers, CAST(1 AS BIT) booleans) are SQL Server's own.
    /// </summary>
    internal sealed class MsSqlSyntaxProvider : SyntaxProvider
    {
        private readonly LiteralFormatter _literalFormatter = new MsSqlLiteralFormatter();
        private readonly FunctionFormatter _functionFormatter = new MsSqlFunctionFormatter();

        public override LiteralFormatter LiteralFormatter
        {
            get { return _literalFormatter; }
        }

        public override FunctionFormatter FunctionFormatter
        {
            get { return _functionFormatter; }
        }

        public override string DelimitedIdentifierFormat
        {
            get { return "[{0}]"; }
        }
    }
}
