/*
 * Declares access to a record's fields by index, with name and ordinal lookups linking names to
 * indexes.
 */
using System;
using System.Data;

namespace QuaveRen.DataModel.SemanticModeling.Data
{
    public interface IDataRecord
    {
        int FieldCount { get; }
        Type GetFieldType(int fieldIndex);
        string GetName(int fieldIndex);
        int GetOrdinal(string fieldName);
        object GetValue(int fieldIndex);
        /// <summary>
        /// Returns a further reader for one field.
        /// </summary>
        IDataReader GetData(int fieldIndex);
    }
}
