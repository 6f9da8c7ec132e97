/*
 * Binds DataSourceCollection, with DataSource items, to a DataSources element for the generic
 * collection surrogate that does the reading and writing, and places that element in the data
 * source view namespace instead of the semantic model namespace.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class DataSourceCollectionSurrogate : CollectionSurrogate<SemanticModel, DataSource>
    {
        private const string DataSourcesProperty = "DataSources";

        public DataSourceCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
            : base(serializationManager)
        {
        }
        protected internal override Type ObjectType { get { return typeof(DataSourceCollection); } }
        protected internal override string ElementName { get { return DataSourcesProperty; } }
        protected override XmlNamespace XmlNamespace { get { return Serialization.XmlNamespace.DataSourceViewNamespace; } }
    }
}
