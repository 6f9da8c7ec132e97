using System.Globalization;

using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Extensibility
{
    /// <summary>
    /// Defines a culture information provider. This extension point allows providing a runtime culture information.
    /// </summary>
    /// <remarks>The provided <see cref="CultureInfo"/> instance is used to 
    /// format all string output involved in querying a semantic model.</remarks>
    public interface ICultureInfoProvider
    {
        /// <summary>
        /// Gets a <see cref="CultureInfo"/> to be applied to queries to the semantic model.
        /// </summary>
        /// <value>A <see cref="CultureInfo"/> object.</value>
        CultureInfo Culture
        {
            // A null culture may be returned; the shown code sets no fallback for it.
            get;
        }
    }
}
