/*
 * Adapts a System.Data.OracleClient reader to the data model's reader interface. Most members pass
 * straight to the native reader. GetSchema hands the native reader to the schema provider, and
 * GetData wraps nested readers the same way. GetValue turns Oracle NUMBER values into CLR numbers.
 * The wrapper owns the native reader and disposes it with itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using OracleOracleDataReader = System.Data.OracleClient.OracleDataReader;
using IDataReader = QuaveRen.DataModel.SemanticModeling.Data.IDataReader;
using IDataRecord = QuaveRen.DataModel.SemanticModeling.Data.IDataRecord;

namespace QuaveRen.DataModel.DataProviders.Oracle
{
	internal class OracleDataReader : IDataReader
	{
		private readonly SchemaProvider _schemaProvider;
		private readonly OracleOracleDataReader _dataReader;

		public OracleDataReader(OracleOracleDataReader dataReader, SchemaProvider schemaProvider)
		{
			if (dataReader == null)
			{
				throw new ArgumentNullException("dataReader");
			}
			if (schemaProvider == null)
			{
				throw new ArgumentNullException("schemaProvider");
			}

			_dataReader = dataReader;
			_schemaProvider = schemaProvider;
		}

		public void Dispose()
		{
			_dataReader.Dispose();
		}

		public int FieldCount
		{
			get { return _dataReader.FieldCount; }
		}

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
            // The provider-specific type is checked instead of GetFieldType so that NUMBER columns
            // can be fetched as OracleNumber before any conversion to a CLR type.
            var fieldType = _dataReader.GetProviderSpecificFieldType(fieldIndex);
	        if (fieldType == typeof(OracleNumber))
	        {
	            OracleNumber value = _dataReader.GetOracleNumber(fieldIndex);
	            // A database NULL becomes DBNull.Value, matching what the plain GetValue path
	            // yields for other columns.
	            if (value.IsNull)
	                return DBNull.Value;

	            // Oracle supports larger values and precision than CLR
	            // so we may lose precision
	            try
	            {
	                return (decimal) value;
	            }
	            catch
	            {
	                try
	                {
	                    // First fallback: keep at most 28 digits after the decimal point and retry
	                    // the decimal cast. If the value is still beyond decimal's range, the
	                    // inner fallback returns a double.
	                    return (decimal) OracleNumber.Truncate(value, 28);
	                }
	                catch
	                {
	                    return (double) value;
	                }
	            }
	        }
	        else
	            return _dataReader.GetValue(fieldIndex);
	    }

		public IDataReader GetData(int fieldIndex)
		{
            OracleOracleDataReader dataReader = (OracleOracleDataReader)_dataReader.GetData(fieldIndex);
			// The nested reader shares this reader's schema provider.
			return new OracleDataReader(dataReader, _schemaProvider);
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
