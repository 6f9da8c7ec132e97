using QuaveRen.DataModel.SemanticModeling.Extensibility;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
    public abstract class SyntaxProvider
    {
        /// <summary>
        /// Gets the formatter that provides logic to map semantic representation of literal values to specific database representation.
        /// </summary>
        public abstract LiteralFormatter LiteralFormatter { get; }

        /// <summary>
        /// Gets the formatter that provides logic to map semantic representation of function calls to specific database representation.
        /// </summary>
        public abstract FunctionFormatter FunctionFormatter { get; }

        /// <summary>
        /// Gets the restricted symbol.
        /// </summary>
        public virtual char[] RestrictedSymbols
        {
            // Single quote, backslash, space and double quote lead the list; every character here
            // is treated as restricted, and derived classes may widen or narrow it.
            get { return "'\\ \"%|=+-)(*&^$!`~:;<>,.?/[]{}".ToCharArray(); }
        }

        /// <summary>
        /// Gets the string that is used to build format for delimited identifier.
        /// </summary>
        public abstract string DelimitedIdentifierFormat{ get; }

        /// <summary>
        /// Gets the maximum allowed length of identifier.
        /// </summary>
        public virtual int MaxIdentifierLength
        {
            // 128 characters is the default; derived classes override it for databases with other
            // limits.
            get { return 128; }
        }

        /// <summary>
        /// Gets the format of the parameter reference.
        /// </summary>
        public virtual string ParameterReferenceFormat
        {
            get { return "@{0}"; }
        }

        /// <summary>
        /// Gets the expression that represents the boolean constant 'True'
        /// </summary>
        public virtual string TrueConstant
        {
            // Booleans are written as CAST expressions so they are typed as BIT rather than plain
            // integers.
            get { return "CAST(1 AS BIT)"; }
        }

        /// <summary>
        /// Gets the expression that represents the boolean constant 'False'
        /// </summary>
        public virtual string FalseConstant
        {
            get { return "CAST(0 AS BIT)"; }
        }
    }
}
