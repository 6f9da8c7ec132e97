using System;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
    /// <summary>
    /// A provider to gather statistics from a database.
    /// </summary>
    public abstract class StatisticsProvider
    {
        readonly SyntaxProvider _syntaxProvider;

        #region ctor
        /// <summary>
        /// Initializes a new instance of the StatisticsProvider class.
        /// </summary>
        /// <param name="syntaxProvider"></param>
        protected StatisticsProvider(SyntaxProvider syntaxProvider)
        {
            if (syntaxProvider == null)
            {
                throw new ArgumentNullException("syntaxProvider");
            }

            _syntaxProvider = syntaxProvider;
        }
        #endregion

        #region GetSampleFormat
        /// <summary>
        /// Compose a queryStatement to get sample data.
        /// </summary>
        /// <param name="serverVersion">A string of the form mm.nn.bbbb, where mm is the major version, nn is the minor version, and bbbb is the build number of the server.</param>
        /// <param name="tableName">name.</param>
        /// <param name="tableAlias">alias.</param>
        /// <param name="tableType">type.</param>
        /// <param name="rowCount">count of rows to sample, if -1 sample all rows in the table.</param>
        /// <returns></returns>
        public abstract string GetSampleFormat(string serverVersion, string tableName, string tableAlias, TableType tableType, int rowCount);

        #endregion
        #region Count table rows

        /// <summary>
        /// Counts the number of rows in the specified table.
        /// </summary>
        /// <param name="connection">A connection to the database the specified table locates in.</param>
        /// <param name="tableSchema">Name of the schema of the table which rows will be counted, or empty string if no schema.</param>
        /// <param name="tableName">Name of the table which rows will be counted.</param>
        /// <returns>The number of rows of the specified table.</returns>
        public virtual ulong? GetTableRowCount(IRelationalDbConnection connection, string tableSchema, string tableName)
        {
            string tableIdentifier;
            object rowsCount;

            using (var command = connection.CreateCommand())
            { 
                // Schema and table are delimited separately so a dot inside either name is not
                // read as a separator.
                tableIdentifier = String.IsNullOrEmpty(tableSchema) ? DelimitIdentifier(tableName)
                                                               : String.Format("{0}.{1}",  
                                                                               DelimitIdentifier(tableSchema), 
                                                                               DelimitIdentifier(tableName));                
                command.CommandText = String.Format("SELECT COUNT(1) FROM {0}", tableIdentifier);
                using (IDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        // A result with no rows gives null rather than zero.
                        return null;
                    }
                    rowsCount = reader.GetValue(0);

                    // Convert.ToUInt64 accepts the int or long the COUNT returns in different
                    // providers; a negative value would throw OverflowException.
                    return DBNull.Value.Equals(rowsCount) ? null : (ulong?)Convert.ToUInt64(rowsCount);
                }
            }            
        }

        private string DelimitIdentifier(string name)
        {
            string format = _syntaxProvider.DelimitedIdentifierFormat;
            // The closing delimiter is whatever follows "{0}" in the format, e.g. "]" for "[{0}]".
            int placeholder = format.IndexOf("{0}", StringComparison.Ordinal);
            string closing = placeholder >= 0 ? format.Substring(placeholder + 3) : String.Empty;
            if (!String.IsNullOrEmpty(closing) && !String.IsNullOrEmpty(name))
            {
                // Doubling the closing delimiter escapes it inside the name, e.g. a]b becomes
                // [a]]b], so the name cannot end the identifier early.
                name = name.Replace(closing, closing + closing);
            }

            return String.Format(format, name);
        }
        #endregion // Count table rows
   
    }
}
