using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.DataProviders.Oracle
{
	/// <summary>
	/// Syntax provider for the Oracle data provider: double-quoted identifiers, :name parameters
	/// (System.Data.OracleClient's form), 30-character identifiers and 1/0 booleans, as Oracle SQL
	/// has no boolean type.
	/// </summary>
	internal sealed class OracleSyntaxProvider : SyntaxProvider
	{
		private readonly LiteralFormatter _literalFormatter = new OracleLiteralFormatter();
		private readonly FunctionFormatter _functionFormatter = new OracleFunctionFormatter();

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
			get { return "\"{0}\""; }
		}

		public override int MaxIdentifierLength
		{
			get { return 30; }
		}

		public override string ParameterReferenceFormat
		{
			get { return ":{0}"; }
		}

		public override string TrueConstant
		{
			get { return "1"; }
		}

		public override string FalseConstant
		{
			get { return "0"; }
		}
	}
}
