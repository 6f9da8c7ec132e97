/*
 * Declares a disposable connection that opens and closes, begins transactions, creates commands
 * and lists data-source schema items of a chosen SchemaType.
 */
using System;
using System.Collections.Generic;
using System.Data;

using QuaveRen.DataModel.SemanticModeling.Data.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Data
{
    public interface IDbConnection : IDisposable
    {
        string ConnectionString { get; set; }
        int ConnectionTimeout { get; }
        /// <summary>
        /// One of Closed, Open or Broken.
        /// </summary>
        ConnectionState State { get; }
        string DataSource { get; }

        void Open();
        IDbTransaction BeginTransaction();
        IDbCommand CreateCommand();
        void Close();

        IEnumerable<SchemaItem> GetDataSourceSchema(SchemaType schemaType);
        /// <summary>
        /// The ISchemaFilter overload narrows the returned schema items.
        /// </summary>
        IEnumerable<SchemaItem> GetDataSourceSchema(SchemaType schemaType, ISchemaFilter filter);
    }
}
