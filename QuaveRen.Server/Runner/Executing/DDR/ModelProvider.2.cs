/*
 * Loads a semantic model once and caches it. GetModel downloads the stream for the fixed id
 * through the injected provider, builds a SemanticModelDefinition from it, disposes the stream,
 * and keeps its Model. A null download leaves the cache empty, so the next call tries again.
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
			{
				throw new ArgumentNullException("modelLoader");
			}
			if (string.IsNullOrEmpty(modelId))
			{
				throw new ArgumentNullException("modelId");
			}
			_modelLoader = modelLoader;
			_modelId = modelId;
		}

		public SemanticModel GetModel()
		{
			if (_model != null)
			{
				return _model;
			}
			var modelStream = _modelLoader.Download(_modelId);
			if (modelStream != null)
			{
				using (var stream = modelStream)
				{
					var semanticDefinition = new SemanticModelDefinition(stream, true);
					_model = semanticDefinition.Model;
				}
			}
			return _model;
		}
	}
}
