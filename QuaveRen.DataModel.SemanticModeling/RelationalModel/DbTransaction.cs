using QuaveRen.DataModel.SemanticModeling.Data;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
  /// <summary>
  /// Represents a transaction.
  /// </summary>
  public sealed class DbTransaction : IRelationalDbTransaction
  {
    #region Fields (1) 

    private readonly System.Data.Common.DbTransaction _transaction;

    #endregion Fields 

    #region Constructors (1) 

    /// <summary>
    /// Initializes a new instance of the <see cref="DbTransaction" /> class.
    /// </summary>
    /// <param name="transaction">The transaction.</param>
    public DbTransaction(System.Data.Common.DbTransaction transaction)
    {
      // A null transaction is accepted here and only fails when used.
      _transaction = transaction;
    }

    #endregion Constructors 

    #region Properties (1) 

    /// <summary>
    /// Exposed so commands can assign it to the native command.
    /// </summary>
    public System.Data.Common.DbTransaction UnderlayingTransaction
    {
      get
      {
        return _transaction;
      }
    }

    #endregion Properties 

    #region Other Members (3) 

    /// <summary>
    /// Commits the database transaction.
    /// </summary>
    public void Commit()
    {
      _transaction.Commit();
    }

    /// <summary>
    /// Rolls back a transaction from a pending state.
    /// </summary>
    public void Rollback()
    {
      _transaction.Rollback();
    }

    public void Dispose()
    {
      // Disposing an uncommitted transaction leaves the outcome to the native provider.
      _transaction.Dispose();
    }

    #endregion Other Members 
  }
}
