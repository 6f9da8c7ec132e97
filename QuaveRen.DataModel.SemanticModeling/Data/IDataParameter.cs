using System.Data;

namespace QuaveRen.DataModel.SemanticModeling.Data
{
    /// <summary>
    /// Provides a simple way to create and manage the contents of data parameters.
    /// </summary>
    public interface IDataParameter
    {
        /// <summary>
        /// Gets or sets the name of the <see cref="IDataParameter"/>.
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// Gets or sets the value of the parameter.
        /// </summary>
        object Value { get; set; }
    }
}
