using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using IDataReader = System.Data.IDataReader;
using SchemaType = QuaveRen.DataModel.SemanticModeling.Data.SchemaType;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
    /// <summary>
    /// Provides functionality to read a schema from the system tables of a relational database.
    /// </summary>
    public abstract class SchemaProvider
    {
        /// <summary>
        /// Gets the schema of the specified type from the system tables of a specified relational database.
        /// </summary>
        /// <param name="connection">The connection to a database to read schema from.</param>
        /// <param name="schemaType">The type of items in table cache.</param>
        protected abstract IEnumerable<SchemaItem> GetSchemaImpl(System.Data.Common.DbConnection connection, SchemaType schemaType, ISchemaFilter filter);

        /// <summary>
        /// Gets the schema of the specified type from the system tables of a specified relational database.
        /// </summary>
        /// <param name="connection">The connection to a database to read schema from.</param>
        /// <param name="schemaType">The type of items in table cache.</param>
        public IEnumerable<SchemaItem> GetSchema(System.Data.Common.DbConnection connection, SchemaType schemaType)
        {
            return GetSchema(connection, schemaType, null);
        }

        /// <summary>
        /// Gets the schema of the specified type from the system tables of a specified relational database.
        /// </summary>
        /// <param name="connection">The connection to a database to read schema from.</param>
        /// <param name="schemaType">The type of items in table cache.</param>
        /// <param name="filter"></param>
        public IEnumerable<SchemaItem> GetSchema(System.Data.Common.DbConnection connection, SchemaType schemaType, ISchemaFilter filter)
        {
            try
            {
                // The enumerable is returned unenumerated, so errors raised while it is later
                // enumerated are not caught here.
                return GetSchemaImpl(connection, schemaType, filter);
            }
            catch (Exception ex)
            {
                // Any failure is logged and turned into an empty result, so callers cannot tell a
                // failure from a schema with no items.
                DiagContext.DataSourceView.TraceError("Unable to get schema for {0}. {1}", schemaType, ex);
                return Enumerable.Empty<SchemaItem>();
            }
        }

        /// <summary>
        /// Gets the schema from the specified data reader.
        /// </summary>
        /// <param name="reader">The reader to read schema from.</param>
        public virtual IEnumerable<SchemaItem> GetSchema(IDataReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Reads through the reader's schema table, so works for any ADO.NET provider
            // independent of GetSchemaImpl.
            return DefaultColumnSchemaProvider.GetSchema(reader);
        }

        #region internal DefaultColumnSchemaProvider class
        [SuppressMessage("Microsoft.Design", "CA1020:AvoidNamespacesWithFewTypes")]
        private static class DefaultColumnSchemaProvider
        {
            /// <summary>
            /// Gets the schema from the specified data reader.
            /// </summary>
            /// <param name="reader">The reader to read schema from.</param>
            public static IEnumerable<SchemaItem> GetSchema(IDataReader reader)
            {
                if (reader == null)
                {
                    throw new ArgumentNullException("reader");
                }

                DataTable schemaTable = reader.GetSchemaTable();
                // Readers with no result set may return no schema table; this yields an empty list
                // instead of failing.
                if (schemaTable == null)
                {
                    return new SchemaItem[0];
                }

                // These columns are optional in schema tables from some providers; when absent the
                // flag is false rather than an indexer failure.
                bool hasIsReadOnly = schemaTable.Columns.Contains(SchemaColumn.IsReadOnly);
                bool hasIsAutoIncrement = schemaTable.Columns.Contains(SchemaColumn.IsAutoIncrement);
                bool hasIsLong = schemaTable.Columns.Contains(SchemaColumn.IsLong);

                // A column whose nullability or size the provider leaves unknown (DBNull, as for a
                // computed column) counts as nullable, of size 0.
                var columns = from DataRow row in schemaTable.Rows
                              let name = Convert.ToString(row[SchemaColumn.Name], System.Globalization.CultureInfo.InvariantCulture)
                              let dataType = GetValue<Type>(row, SchemaColumn.DataType)
                              let isNullable = ToBoolean(row[SchemaColumn.IsNullable], true)
                              let isReadOnly = hasIsReadOnly && ToBoolean(row[SchemaColumn.IsReadOnly], false)
                              let isAutoIncrement = hasIsAutoIncrement && ToBoolean(row[SchemaColumn.IsAutoIncrement], false)
                              let isLong = hasIsLong && ToBoolean(row[SchemaColumn.IsLong], false)
                              let providerType = row[SchemaColumn.ProviderType] is int ? Convert.ToInt32(row[SchemaColumn.ProviderType], System.Globalization.CultureInfo.InvariantCulture) : 0
                              let size = ToInt32(row[SchemaColumn.DataSize], 0)
                              let numericPrecision = ToInt32(row[SchemaColumn.NumericPrecision], 0)
                              let numericScale = ToInt32(row[SchemaColumn.NumericScale], 0)
                              select (SchemaItem)new Column(name, AdjustType(dataType), size, isNullable, isAutoIncrement, isLong)
                                  {
                                      IsReadOnly = isReadOnly,
                                      NumericPrecision = numericPrecision,
                                      NumericScale = numericScale,
                                      ProviderType = providerType
                                  };

                // The query is materialized here so it runs once while the schema table is in hand
                // and callers get a fixed read-only list.
                return columns.ToList().AsReadOnly();
            }

            private static bool ToBoolean(object value, bool defaultValue)
            {
                if (value != null && !(value is DBNull))
                {
                    return Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
                }

                return defaultValue;
            }

            private static int ToInt32(object value, int defaultValue)
            {
                if (value != null && !(value is DBNull))
                {
                    return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
                }

                return defaultValue;
            }

            private static T GetValue<T>(DataRow row, string name)
            {
                var value = row[name];
                if (value != null && !(value is DBNull))
                {
                    // A direct cast, not a conversion; a stored value of another type throws
                    // InvalidCastException.
                    return (T)value;
                }

                return default(T);
            }

            private static Type AdjustType(Type type)
            {
                // Unsigned and byte types are widened to the next larger signed type so every
                // value still fits, e.g. a UInt16 of 65535 becomes int. A null type has
                // TypeCode.Empty and stays null.
                switch (Type.GetTypeCode(type))
                {
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                        return typeof(short);
                    case TypeCode.UInt16:
                        return typeof(int);
                    case TypeCode.UInt32:
                    case TypeCode.UInt64:
                        return typeof(long);
                    default:
                        return type;
                }
            }

            /// <summary>
            /// These are the standard column names of the ADO.NET schema table returned by
            /// GetSchemaTable.
            /// </summary>
            private static class SchemaColumn
            {
                public const string Name = "ColumnName";
                public const string IsNullable = "AllowDBNull";
                public const string DataType = "DataType";
                public const string DataSize = "ColumnSize";
                public const string IsReadOnly = "IsReadOnly";
                public const string IsAutoIncrement = "IsAutoIncrement";
                public const string IsLong = "IsLong";
                public const string NumericPrecision = "NumericPrecision";
                public const string NumericScale = "NumericScale";
                public const string ProviderType = "ProviderType";
            }
        }
        #endregion
    }
}
