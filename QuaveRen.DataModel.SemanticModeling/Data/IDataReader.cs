/*
 * Declares a disposable reader over rows and result sets that exposes the current record through
 * IDataRecord.
 */
using System;
using System.Collections.Generic;
using System.Data;

using QuaveRen.DataModel.SemanticModeling.Data.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Data
{
    public interface IDataReader : IDataRecord, IDisposable
    {
        IEnumerable<SchemaItem> GetSchema();
        bool Read();
        bool NextResult();
    }
}
