using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.DataProviders.SQLite
{
    /// <summary>
    /// ADRM model syntax provider for SQLite data provider
    /// </summary>
    internal sealed class SqLiteSyntaxProvider : SyntaxProvider
    {
        /// <summary>
        /// Each formatter is created once per provider and returned on every property read, so all
        /// callers share the same instance.
        /// </summary>
        private readonly LiteralFormatter _formatter = new SQLiteLiteralFormatter();
        /// <summary>
        /// Identifiers are delimited with square brackets, so a name like Order Details becomes
        /// [Order Details].
        /// </summary>
        private readonly FunctionFormatter _functionFormatter = new SqLiteFunctionFormatter();

        /// <summary>
        /// Get literal formatter
        /// </summary>
        public override LiteralFormatter LiteralFormatter { get { return _formatter; } }

        /// <inheritdoc/>
        public override FunctionFormatter FunctionFormatter { get { return _functionFormatter; } }

        /// <inheritdoc/>
        public override string DelimitedIdentifierFormat => "[{0}]";
    }
}
