using System.Data.Common;
using System.Data;

namespace QuaveRen.DataModel.SemanticModeling.Data
{
    /// <summary>
    /// Represents a wrapper around .NET Data provider's transaction.
    /// </summary>
    public interface IRelationalDbTransaction : IDbTransaction
    {
        /// <summary>
        /// Gets a reference to the underlaying .NET Data provider's transaction.
        /// </summary>
        DbTransaction UnderlayingTransaction { get; }
    }
}
