/*
 * Builds the surrogate table for semantic models and queries. The constructor registers one
 * surrogate per model part, keyed by XML element name, by CLR type, or both, so reading dispatches
 * on the element name and writing on the object's runtime type. Surrogates receive this manager
 * and look each other up through it when they meet nested parts. Two internal events let outside
 * code supply the readers and writers for data source views, chosen by provider string; with no
 * subscriber those lookups yield null.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	
	public class SemanticModelSerializationManager : SerializationManager<SemanticModel>
	{
		/// <summary>
		/// Element names handed to surrogate instances of a shared class, so each instance serves
		/// the property whose name it was given.
		/// </summary>
		private const string IdentifyingAttributesProperty = "IdentifyingAttributes";
		private const string DefaultDetailAttributesProperty = "DefaultDetailAttributes";
		private const string DefaultAggregateAttributesProperty = "DefaultAggregateAttributes";
		private const string SortAttributesProperty = "SortAttributes";
		private const string SecurityFiltersProperty = "SecurityFilters";

		internal event ResolveEventHandler<IDataSourceViewReader> DataSourceViewReaderResolve;
		internal event ResolveEventHandler<IDataSourceViewWriter> DataSourceViewWriterResolve;

		public SemanticModelSerializationManager()
		{
			// Keys must be unique: the underlying Hashtable throws ArgumentException on a second
			// registration of the same element name or type, so registration order never overrides
			// anything.
			this.AddSurrogate(new ArgumentCollectionSurrogate(this));
			// These collection surrogates are registered only by element name, so several
			// instances of one class can coexist, each found when reading by the property name
			// passed to it.
			this.AddSurrogateByElementName(new AttributeReferenceCollectionSurrogate(this, IdentifyingAttributesProperty));
			this.AddSurrogateByElementName(new AttributeReferenceCollectionSurrogate(this, DefaultDetailAttributesProperty));
			this.AddSurrogateByElementName(new AttributeReferenceCollectionSurrogate(this, DefaultAggregateAttributesProperty));
			this.AddSurrogateByElementName(new SortAttributeCollectionSurrogate(this, SortAttributesProperty));
			this.AddSurrogateByElementName(new AttributeReferenceCollectionSurrogate(this, SecurityFiltersProperty));
			this.AddSurrogateByElementName(new EntityParameterCollectionSurrogate(this));
			this.AddSurrogate(new AttributeReferenceNodeSurrogate(this));
			// Path surrogates are registered only by object type, so they serve lookups by type
			// but are never chosen by element name while reading.
			this.AddSurrogateByObjectType(new AttributeReferencePathSurrogate(this));
			this.AddSurrogate(new AttributeReferenceSurrogate(this));
			this.AddSurrogate(new EntityParameterSurrogate(this));
			this.AddSurrogate(new ValidValuesSurrogate(this));
			this.AddSurrogate(new LookupReferenceSurrogate(this));
			this.AddSurrogate(new ParameterValueCollectionSurrogate(this));
			this.AddSurrogate(new ParameterValueSurrogate(this));
			this.AddSurrogate(new AttributeSurrogate(this));
			this.AddSurrogate(new CalculatedAttributeCollectionSurrogate(this));
			this.AddSurrogate(new ColumnBindingSurrogate(this));
			this.AddSurrogate(new CustomPropertyCollectionSurrogate(this));
			this.AddSurrogate(new CustomPropertySurrogate(this));
			this.AddSurrogate(new DetailCollectionSurrogate(this));
			this.AddSurrogate(new EntityCollectionSurrogate(this));
			this.AddSurrogate(new EntityReferenceNodeSurrogate(this));
			this.AddSurrogate(new EntitySurrogate(this));
			this.AddSurrogateByObjectType(new ExpressionPathSurrogate(this));
			this.AddSurrogate(new ExpressionSurrogate(this));
			this.AddSurrogate(new FieldCollectionSurrogate(this));
			this.AddSurrogate(new FieldFolderItemSurrogate(this));
			this.AddSurrogate(new FunctionNodeSurrogate(this));
			this.AddSurrogate(new GroupingCollectionSurrogate(this));
			this.AddSurrogate(new GroupingSurrogate(this));
			this.AddSurrogate(new HiddenFieldCollectionSurrogate(this));
			this.AddSurrogate(new HierarchyCollectionSurrogate(this));
			this.AddSurrogate(new HierarchySurrogate(this));
			this.AddSurrogate(new InheritanceSurrogate(this));
			this.AddSurrogate(new ItemCollectionSurrogate(this));
			this.AddSurrogate(new LinguisticsSurrogate(this));
			this.AddSurrogate(new LiteralNodeSurrogate(this));
			this.AddSurrogate(new MeasureCollectionSurrogate(this));
			this.AddSurrogate(new MeasureGroupCollectionSurrogate(this));
			this.AddSurrogate(new MeasureGroupSurrogate(this));
			this.AddSurrogate(new ModelItemSurrogate(this));
			this.AddSurrogate(new NullNodeSurrogate(this));
			this.AddSurrogate(new ParameterCollectionSurrogate(this));
			this.AddSurrogate(new ParameterReferenceNodeSurrogate(this));
			this.AddSurrogate(new ParameterSurrogate(this));
			this.AddSurrogate(new PerspectiveCollectionSurrogate(this));
			this.AddSurrogate(new PerspectiveSurrogate(this));
			this.AddSurrogate(new RecursionSurrogate(this));
			this.AddSurrogate(new RelationBindingSurrogate(this));
			this.AddSurrogate(new RolePathItemSurrogate(this));
			this.AddSurrogate(new RoleSurrogate(this));
			this.AddSurrogate(new SemanticModelSurrogate(this));
			this.AddSurrogate(new SemanticQuerySurrogate(this));
			this.AddSurrogate(new SortAttributeSurrogate(this));
			this.AddSurrogate(new SortFieldCollectionSurrogate(this));
			this.AddSurrogate(new SortFieldSurrogate(this));
			this.AddSurrogate(new SubtotalSetCollectionSurrogate(this));
			this.AddSurrogate(new SubtotalSetSurrogate(this));
			this.AddSurrogate(new SubtotalSetGroupingCollectionSurrogate(this));
			this.AddSurrogate(new SubtotalSetGroupingItemSurrogate(this));
			this.AddSurrogate(new SubtotalSetMeasureCollectionSurrogate(this));
			this.AddSurrogate(new SubtotalSetMeasureItemSurrogate(this));
			this.AddSurrogate(new TableBindingSurrogate(this));
			this.AddSurrogate(new VariationCollectionSurrogate(this));
			this.AddSurrogate(new DataSourceCollectionSurrogate(this));
		}

		/// <summary>
		/// Registers under both keys, so one surrogate handles reading (found by element name) and
		/// writing (found by runtime type); fails with ArgumentException if either key is already
		/// taken.
		/// </summary>
		void AddSurrogate(Surrogate<SemanticModel> surrogate)
		{
			this.AddSurrogateByElementName(surrogate);
			this.AddSurrogateByObjectType(surrogate);
		}
		/// <summary>
		/// Asks the DataSourceViewReaderResolve subscribers for a reader for the given provider
		/// string and returns null when nobody is subscribed; with several subscribers, the
		/// delegate call returns the last handler's result.
		/// </summary>
		internal IDataSourceViewReader ResolveDataSourceViewReader(string provider)
		{
			return this.DataSourceViewReaderResolve == null ? null : this.DataSourceViewReaderResolve(this, new ResolveEventArgs(provider));
		}

		/// <summary>
		/// Writing counterpart; SemanticModelSurrogate leaves the data source view out of the
		/// output when this returns null.
		/// </summary>
		internal IDataSourceViewWriter ResolveDataSourceViewWriter(string provider)
		{
			return this.DataSourceViewWriterResolve == null ? null : this.DataSourceViewWriterResolve(this, new ResolveEventArgs(provider));
		}


	}
}
