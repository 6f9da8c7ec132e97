/*
 * Wraps an ADO.NET reader so it implements this library's reader interface. Each call is forwarded
 * unchanged, except schema requests, which are handed to the provider's schema provider.
 */
using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
  public class DataReader : IDataReader
  {
    private readonly SchemaProvider _schemaProvider;
    private readonly System.Data.IDataReader _dataReader;

    public DataReader(System.Data.IDataReader dataReader, SchemaProvider schemaProvider)
    {
      if (dataReader == null) { throw new ArgumentNullException("dataReader"); }
      if (schemaProvider == null) { throw new ArgumentNullException("schemaProvider"); }

      _dataReader = dataReader;
      _schemaProvider = schemaProvider;
    }

    public void Dispose()
    {
      // Disposing releases only the native reader; the schema provider is left alone.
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
      return _dataReader.GetValue(fieldIndex);
    }

    public IDataReader GetData(int fieldIndex)
    {
      // Nested readers are wrapped too and share the same schema provider, so they describe their
      // columns the same way.
      return new DataReader(_dataReader.GetData(fieldIndex), _schemaProvider);
    }

    public IEnumerable<SchemaItem> GetSchema()
    {
      // The schema provider builds the schema metadata from the native reader; the reader itself
      // does not produce it.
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
