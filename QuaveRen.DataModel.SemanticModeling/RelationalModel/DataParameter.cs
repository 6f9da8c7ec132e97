using System.Data.Common;
using QuaveRen.DataModel.SemanticModeling.Data;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
  /// <summary>
  /// Represents a parameter within a generic command.
  /// </summary>
  public sealed class DataParameter : IRelationalDataParameter
  {
    #region Fields (1) 

    /// <summary>
    /// The native provider parameter; every property reads and writes it directly, so changes are
    /// visible to the command holding it.
    /// </summary>
    private readonly DbParameter _parameter;

    #endregion Fields 

    #region Constructors (1) 

    /// <summary>
    /// Initializes a new instance of the <see cref="DataParameter" /> class.
    /// </summary>
    /// <param name="parameter">The parameter.</param>
    /// <exception cref="System.ArgumentNullException">parameter</exception>
    public DataParameter(DbParameter parameter)
    {
      // A null parameter is rejected here so that the properties never need null checks.
      if (parameter == null) { throw new System.ArgumentNullException("parameter"); }

      _parameter = parameter;
    }

    #endregion Constructors 

    #region Properties (4) 

    /// <summary>
    /// Gets the native parameter.
    /// </summary>
    /// <value>
    /// The native parameter.
    /// </value>
    public DbParameter NativeParameter
    {
      // Exposed so the parameter collection can add this object to the native command's
      // collection.
      get { return _parameter; }
    }
    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    /// <value>
    /// The name.
    /// </value>
    public string Name
    {
      get
      {
        return _parameter.ParameterName;
      }
      set
      {
        _parameter.ParameterName = value;
      }
    }
    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    /// <value>
    /// The value.
    /// </value>
    public object Value
    {
      // Null and DBNull are passed through unchanged; any conversion is left to the native
      // provider.
      get
      {
        return _parameter.Value;
      }
      set
      {
        _parameter.Value = value;
      }
    }

    #endregion Properties 
  }
}
