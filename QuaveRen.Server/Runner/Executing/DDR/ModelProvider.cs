/*
 * Loads a semantic model on demand. The constructor requires a non-null loader and a non-empty
 * model id. GetModel downloads the stream once, parses it through SemanticModelDefinition and
 * keeps the model for later calls. A null stream caches nothing, so GetModel returns null and
 * downloads again on the next call.
 */
using System;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal sealed class ModelProvider : IModelProvider
    {
        private readonly IResourceProvider _modelLoader;
        private readonly string _modelId;
        private SemanticModel _model;

        public ModelProvider(IResourceProvider modelLoader, string modelId)
        {
            if (modelLoader == null)
                throw new ArgumentNullException(nameof(modelLoader));
            if (string.IsNullOrEmpty(modelId))
                throw new ArgumentNullException(nameof(modelId));

            _modelLoader = modelLoader;
            _modelId = modelId;
        }

        public SemanticModel GetModel()
        {
            if (_model != null)
                return _model;
            using (var stream = _modelLoader.Download(_modelId))
            {
                if (stream != null)
                {
                    var res = new SemanticModelDefinition(stream, true);
                    _model = res.Model;
                }
            }
            return _model;
        }
    }
}
