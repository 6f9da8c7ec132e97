/*
 * Instance factory that builds a DataModelContext sharing the given model provider when asked for
 * exactly that type, and returns null for every other type.
 */
using System;

using GrapeCity.QuaveRen.Expressions.Remote;

namespace QuaveRen.Server.Runner.Executing.DDR
{
	internal sealed class DataModelContextFactory : IInstanceFactory
	{
		private readonly IModelProvider _modelProvider;

		public DataModelContextFactory(IModelProvider modelProvider)
		{
			if (modelProvider == null)
				throw new ArgumentNullException("modelProvider");

			_modelProvider = modelProvider;
		}

		public object CreateInstance(Type type)
		{
			if (type != typeof(DataModelContext))
				return null;

			return new DataModelContext(_modelProvider);
		}
	}
}
