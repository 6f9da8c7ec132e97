using System;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.RelationalProvider.Data
{
    /// <summary>
    /// Builds SQL names with the syntax of a data provider.
    /// </summary>
    internal static class SqlText
    {
        /// <summary>
        /// Delimits an identifier, doubling the closing delimiter inside it ("[a]]b]").
        /// </summary>
        public static string Delimit(SyntaxProvider syntax, string name)
        {
            string format = syntax.DelimitedIdentifierFormat;
            int placeholder = format.IndexOf("{0}", StringComparison.Ordinal);
            string closing = placeholder >= 0 ? format.Substring(placeholder + 3) : string.Empty;
            if (closing.Length > 0)
            {
                name = name.Replace(closing, closing + closing);
            }

            return string.Format(format, name);
        }

        /// <summary>
        /// The delimited name of a table, with its schema when it has one.
        /// </summary>
        public static string TableName(SyntaxProvider syntax, string schemaName, string tableName)
        {
            return string.IsNullOrEmpty(schemaName)
                ? Delimit(syntax, tableName)
                : Delimit(syntax, schemaName) + "." + Delimit(syntax, tableName);
        }
    }
}
