/*
 * Replaces the base syntax provider's defaults with MySQL's. Both formatters are built once per
 * provider instance and shared by every call; the other properties return constants.
 */
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.DataProviders.MySQL
{
    /// <summary>
    /// Syntax provider for the MySQL data provider: backtick-quoted identifiers, @name parameters,
    /// 64-character identifiers and TRUE/FALSE booleans.
    /// </summary>
    internal sealed class MySqlSyntaxProvider : SyntaxProvider
    {
        private readonly LiteralFormatter _literalFormatter = new MySqlLiteralFormatter();
        private readonly FunctionFormatter _functionFormatter = new MySqlFunctionFormatter();

        public override LiteralFormatter LiteralFormatter => _literalFormatter;

        public override FunctionFormatter FunctionFormatter => _functionFormatter;

        /// <summary>
        /// SqlText.Delimit doubles the closing backtick inside a name, so a`b becomes `a``b`.
        /// </summary>
        public override string DelimitedIdentifierFormat => "`{0}`";

        public override int MaxIdentifierLength => 64;

        public override string TrueConstant => "TRUE";

        public override string FalseConstant => "FALSE";
    }
}
