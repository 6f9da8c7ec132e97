/*
 * Creates a DataModelContext bound to the given model provider when that exact type is requested,
 * and returns null for any other type.
 */
using System;
using GrapeCity.QuaveRen.Expressions.Remote;

namespace QuaveRen.Server.Runner.Executing
{
    internal sealed class DataModelContextFactory : IInstanceFactory
    {
        private readonly IModelProvider _modelProvider;

        public DataModelContextFactory(IModelProvider modelProvider)
        {
            if (modelProvider == null)
            {
                throw new ArgumentNullException("modelProvider");
            }

            _modelProvider = modelProvider;
        }

        public object CreateInstance(Type type)
        {
            if (type != typeof(DataModelContext))
            {
                return null;
            }

            // Each call creates a new context, and all of them share the one model provider.
            return new DataModelContext(_modelProvider);
        }
    }
}
