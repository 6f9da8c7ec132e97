using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using QuaveRen.DataModel.SemanticModeling.Data;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
  /// <summary>
  /// Represents a collection of command parameters.
  /// </summary>
  public sealed class DataParameterCollection : IDataParameterCollection
  {
    #region Fields (2) 

    /// <summary>
    /// The native collection of the command; only relational parameters are mirrored into it.
    /// </summary>
    private readonly DbParameterCollection _parameterCollection;
    /// <summary>
    /// Every added parameter is kept here, including ones that never reach the native collection.
    /// </summary>
    private readonly List<IDataParameter> _list = new List<IDataParameter>();

    #endregion Fields 

    #region Constructors (1) 

    /// <summary>
    /// Initializes a new instance of the <see cref="DataParameterCollection" /> class.
    /// </summary>
    /// <param name="parameterCollection">The parameter collection.</param>
    /// <exception cref="System.ArgumentNullException">parameterCollection</exception>
    public DataParameterCollection(DbParameterCollection parameterCollection)
    {
      if (parameterCollection == null) { throw new System.ArgumentNullException("parameterCollection"); }

      _parameterCollection = parameterCollection;
    }

    #endregion Constructors 

    /// <summary>
    /// Enumerates the local list, so parameters already present on the native command are not
    /// included.
    /// </summary>
    public IEnumerator<IDataParameter> GetEnumerator()
    {
      return _list.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #region Other Members (1) 

    /// <summary>
    /// Adds the specified parameter.
    /// </summary>
    /// <param name="parameter">The parameter.</param>
    public void Add(IDataParameter parameter)
    {
      _list.Add(parameter);
      // A parameter that is not an IRelationalDataParameter is listed but never sent to the
      // database.
      var relationalDataParameter = parameter as IRelationalDataParameter;

      if (relationalDataParameter != null)
      {
        // Adding the same parameter twice adds it twice to both collections; no duplicate check is
        // made here.
        _parameterCollection.Add(relationalDataParameter.NativeParameter);
      }
    }

    #endregion Other Members 
  }
}
