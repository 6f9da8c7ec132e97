using System.Data.Common;
using System.Data;

namespace QuaveRen.DataModel.SemanticModeling.Data
{
    /// <summary>
    /// Represents a wrapper around an underlaying .NET Data provider's data parameter.
    /// </summary>
    public interface IRelationalDataParameter : IDataParameter
    {
        /// <summary>
        /// Gets a reference to the underlaying .NET Data provider's data parameter.
        /// </summary>
        DbParameter NativeParameter { get; }
    }
}
