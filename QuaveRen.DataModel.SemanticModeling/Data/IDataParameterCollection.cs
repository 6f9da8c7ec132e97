using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace QuaveRen.DataModel.SemanticModeling.Data
{
    /// <summary>
    /// Collects the data parameters.
    /// </summary>
    public interface IDataParameterCollection : IEnumerable<IDataParameter>
    {
        /// <summary>
        /// Adds the <see cref="IDataParameter"/> to the collection.
        /// </summary>
        /// <param name="parameter">The <see cref="IDataParameter"/> to add to the collection.</param>
        void Add(IDataParameter parameter);
    }
}
