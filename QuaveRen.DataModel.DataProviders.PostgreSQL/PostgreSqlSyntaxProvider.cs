using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.DataProviders.PostgreSQL
{
    /// <summary>
    /// Syntax provider for the PostgreSQL data provider: double-quoted identifiers, @name
    /// parameters (Npgsql accepts them), 63-character identifiers and TRUE/FALSE booleans.
    /// </summary>
    internal sealed class PostgreSqlSyntaxProvider : SyntaxProvider
    {
        private readonly LiteralFormatter _literalFormatter = new PostgreSqlLiteralFormatter();
        private readonly FunctionFormatter _functionFormatter = new PostgreSqlFunctionFormatter();

        public override LiteralFormatter LiteralFormatter => _literalFormatter;

        public override FunctionFormatter FunctionFormatter => _functionFormatter;

        public override string DelimitedIdentifierFormat => "\"{0}\"";

        /// <summary>
        /// PostgreSQL truncates identifiers to 63 bytes (NAMEDATALEN - 1).
        /// </summary>
        public override int MaxIdentifierLength => 63;

        public override string TrueConstant => "TRUE";

        public override string FalseConstant => "FALSE";
    }
}
