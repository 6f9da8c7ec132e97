using System;
using System.Data;

using QuaveRen.DataModel.SemanticModeling.Data.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Data
{
    /// <summary>
    /// Represents a Transact-SQL statement or stored procedure to execute against a data source.
    /// </summary>
    public interface IDbCommand : IDisposable
    {
        /// <summary>
        /// CommandType decides how CommandText is read: as SQL text, a procedure name or a table
        /// name.
        /// </summary>
        string CommandText { get; set; }
        int CommandTimeout { get; set; }
        CommandType CommandType { get; set; }
        IDbConnection Connection { get; set; }
        IDbTransaction Transaction { get; set; }
        IDataParameterCollection Parameters { get; }
        IDataParameter CreateParameter();
        IDataReader ExecuteReader();
        /// <summary>
        /// CommandBehavior is a flags enum, so values can be combined, for example SingleRow |
        /// CloseConnection gives 24.
        /// </summary>
        IDataReader ExecuteReader(CommandBehavior commandBehavior);
        void Cancel();
    }
}
