/*
 * Adapts an ADO.NET reader to the model's IDataReader by passing most calls straight through and
 * changing values only in GetValue. PostgreSQL geometric values become DBNull and network
 * addresses become strings, so callers receive types they can hold. Schema rows come from the
 * SchemaProvider given at construction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.NetworkInformation;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using NpgsqlTypes;
using IDataReader = QuaveRen.DataModel.SemanticModeling.Data.IDataReader;

namespace QuaveRen.DataModel.DataProviders.PostgreSQL
{
    internal class PostgreSqlDataReader : IDataReader
    {
        private readonly SchemaProvider _schemaProvider;
        private readonly System.Data.IDataReader _dataReader;

        public PostgreSqlDataReader(System.Data.IDataReader dataReader, SchemaProvider schemaProvider)
        {
            if (dataReader == null)
                throw new ArgumentNullException(nameof(dataReader));
            if (schemaProvider == null)
                throw new ArgumentNullException(nameof(schemaProvider));

            _dataReader = dataReader;
            _schemaProvider = schemaProvider;
        }

        /// <summary>
        /// The wrapper owns the native reader, so disposing the wrapper also disposes that reader.
        /// </summary>
        public void Dispose()
        {
            _dataReader.Dispose();
        }

        public int FieldCount => _dataReader.FieldCount;

        public Type GetFieldType(int fieldIndex)
        {
            return _dataReader.GetFieldType(fieldIndex);
        }

        public string GetName(int fieldIndex)
        {
            return _dataReader.GetName(fieldIndex);
        }

        public int GetOrdinal(string fieldName)
        {
            return _dataReader.GetOrdinal(fieldName);
        }

        public object GetValue(int fieldIndex)
        {
            return ReadValue(fieldIndex);
        }

        private object ReadValue(int fieldIndex)
        {
            // ADO.NET readers report a database NULL as DBNull.Value, which matches none of the
            // checks below and is returned unchanged.
            var value = _dataReader.GetValue(fieldIndex);
            var valueType = value.GetType();

            // Box, circle, point, path, line-segment and polygon values are dropped and read the
            // same as a NULL column.
            if (valueType == typeof(NpgsqlBox) || valueType == typeof(NpgsqlCircle) || valueType == typeof(NpgsqlPoint) || valueType == typeof(NpgsqlPath) || valueType == typeof(NpgsqlLSeg) || valueType == typeof(NpgsqlPolygon))
            {
                return DBNull.Value;
            }

            // inet and macaddr values come back as their ToString text rather than as IPAddress or
            // PhysicalAddress objects.
            if (valueType == typeof(IPAddress) || valueType == typeof(PhysicalAddress))
            {
                return value.ToString();
            }

            return value;
        }

        /// <summary>
        /// The nested reader is wrapped again with the same schema provider, so its values get the
        /// same conversions.
        /// </summary>
        public IDataReader GetData(int fieldIndex)
        {
            return new PostgreSqlDataReader(_dataReader.GetData(fieldIndex), _schemaProvider);
        }

        public IEnumerable<SchemaItem> GetSchema()
        {
            return _schemaProvider.GetSchema(_dataReader);
        }

        public bool Read()
        {
            return _dataReader.Read();
        }

        public bool NextResult()
        {
            return _dataReader.NextResult();
        }
    }
}
