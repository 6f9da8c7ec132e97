using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A user's unsaved draft of a model.
    /// </summary>
    public sealed class ModelDraft : Document
    {
        /// <summary>
        /// The id of the model this is a draft of.
        /// </summary>
        public string Id { get; set; }

        public string User { get; set; }
    }
}
