using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A semantic data model; its content is the model file.
    /// </summary>
    public sealed class Model : Document
    {
        /// <summary>
        /// The model's own id, the same for all its versions.
        /// </summary>
        public string Id { get; set; }
    }
}
