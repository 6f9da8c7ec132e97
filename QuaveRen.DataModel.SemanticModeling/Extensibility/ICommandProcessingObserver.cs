using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Extensibility
{
    /// <summary>
    /// Defines callback methods provided by a query engine.
    /// </summary>
    public interface ICommandProcessingObserver
    {
        /// <summary>
        /// Notify the query engine that a retrieval operation has completed.
        /// </summary>
        /// <param name="attributeInfo">Information about completed attribute retrieval.</param>
        void Notify(AttributeInfo attributeInfo);
    }
}
