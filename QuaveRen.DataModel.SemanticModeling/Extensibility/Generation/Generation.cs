using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Extensibility.Generation
{
	/// <summary>
	/// Defines data behavior for IDataSourceViewUnitDescription.GetData.
	/// </summary>
	public enum GetDataBehavior
	{
		/// <summary>
		/// Data must be schema.
		/// </summary>
		Schema,

		/// <summary>
		/// Data may be sample (e.g., query command text).
		/// </summary>
		Sample,

		/// <summary>
		/// The name the management pages use for Schema.
		/// </summary>
		SchemaOnly = Schema
	}

	/// <summary>
	/// Defines functionality to create bindings based on objects provided by imported helper object.
	/// </summary>
	public interface IBindingFactory
	{
		/// <summary>
		/// Creates binding based on the provided object.
		/// </summary>
		/// <param name="unit">Unit provided by the imported helper object.</param>
		/// <param name="parameters">Parameters to pass to the unit describer instance.</param>
		/// <returns>Valid <c>Binding</c> instance for the currently selector unit describer.</returns>
		Binding CreateBinding(object unit, params object[] parameters);

		/// <summary>
		/// Creates binding based on the provided name.
		/// </summary>
		/// <param name="name">The table name.</param>
		/// <param name="schema">The table schema.</param>
		/// <returns>Valid <c>Binding</c> instance for the currently selector unit describer.</returns>
		Binding CreateTableBinding(string name, string schema);

		/// <summary>
		/// Creates binding based on the provided name.
		/// </summary>
		/// <param name="name">The column name.</param>
		/// <returns>Valid <c>Binding</c> instance for the currently selector unit describer.</returns>
		Binding CreateColumnBinding(string name);

		/// <summary>
		/// Creates binding based on the provided name.
		/// </summary>
		/// <param name="name">The relation name.</param>
		/// <param name="relationEnd">The relation end.</param>
		/// <returns>Valid <c>Binding</c> instance for the currently selector unit describer.</returns>
		Binding CreateRelationBinding(string name, RelationEnd relationEnd);
	}

	/// <summary>
	/// Provides functionality to generate data source view from data model provider.
	/// </summary>
	public interface IDataSourceViewGenerator
	{
		/// <summary>
		/// Gets or sets command timeout, 'null' value means default timeout.
		/// </summary>
		int? CommandTimeout { get; set; }

		/// <summary>
		/// Tools that each receive the generated data source view through
		/// IDataSourceViewGeneratorTool.Run, which takes the whole view. The collection is exposed
		/// read-only as a property, but its contents can be changed, so callers add or remove tools
		/// through ICollection rather than by replacing the property.
		/// </summary>
		ICollection<IDataSourceViewGeneratorTool> Tools { get; }

		/// <summary>
		/// Generates data source view from datasource.
		/// </summary>
		/// <returns>Generated data source view instance.</returns>
		DataSourceView Generate(DataSource dataSource, params string[] names);

		/// <summary>
		/// Generates data source view from datasource.
		/// </summary>
		/// <returns>Generated data source view instance.</returns>
		DataSourceView Regenerate(DataSourceView dataSourceView, params string[] names);

		/// <summary>
		/// Generates data source view from datasource.
		/// </summary>
		/// <returns>Generated data source view instance.</returns>
		DataSourceView GenerateUnits(DataSourceView dataSourceView, IEnumerable<IDataSourceViewUnitDescription> unitDescriptions);
	}

	/// <summary>
	/// A step that a data source view generator can hold in its Tools collection. It is handed a
	/// DataSourceView and returns nothing, so any effect it has must come from changing that view
	/// in place.
	/// </summary>
	public interface IDataSourceViewGeneratorTool
	{
		/// <summary>
		/// Receives the data source view and returns nothing, so any work is done by changing the
		/// passed view.
		/// </summary>
		void Run(DataSourceView dataSourceView);
	}

	/// <summary>
	/// Defines data source view unit description capabilities.
	/// </summary>
	public interface IDataSourceViewUnitDescription
	{
		/// <summary>
		/// Name of the data source for this unit, exposed as a plain string with no type that
		/// enforces its format.
		/// </summary>
		string DataSource { get; }

		/// <summary>
		/// The behavior argument states whether the reader must return schema only or may return
		/// sample data, such as query command text, as set out on GetDataBehavior.
		/// </summary>
		IDataReader GetData(DataSourceView dataSourceView, GetDataBehavior behavior);
		/// <summary>
		/// Same as the overload above, plus a timeout. A null timeout leaves the timeout unset,
		/// matching the rule for CommandTimeout where null means the default timeout.
		/// </summary>
		IDataReader GetData(DataSourceView dataSourceView, GetDataBehavior behavior, Int32? timeout);
	}

	/// <summary>
	/// Provides functionality to generate semantic model from data source view.
	/// </summary>
	public interface ISemanticModelGenerator
	{
		/// <summary>
		/// Tools that each receive the generated semantic model through
		/// ISemanticModelGeneratorTool.Run. As with the data source view generator, the collection
		/// contents can be changed but the property itself cannot be replaced.
		/// </summary>
		ICollection<ISemanticModelGeneratorTool> Tools { get; }

		/// <summary>
		/// Generates semantic model from unit describers' information.
		/// </summary>
		/// <param name="dataSourceView">Data source view that provides unit describers' information.</param>
		/// <returns>Generated semantic model instance.</returns>
		SemanticModel Generate(DataSourceView dataSourceView);

		/// <summary>
		/// Generates semantic model from unit describers' information.
		/// </summary>
		/// <param name="dataSourceView">Data source view that provides unit describers' information.</param>
		/// <param name="restrictions">Describer-specific restrictions.</param>
		/// <returns>Generated semantic model instance.</returns>
		SemanticModel Generate(DataSourceView dataSourceView, params object[] restrictions);

		/// <summary>
		/// Takes an existing semantic model instead of a data source view, together with
		/// describer-specific restrictions passed as untyped objects. The caller and the describer
		/// must therefore agree on what those restriction objects mean.
		/// </summary>
		SemanticModel Regenerate(SemanticModel semanticModel, params object[] restrictions);

		/// <summary>
		/// Generates semantic model from unit describers' information.
		/// </summary>
		/// <param name="semanticModel">Semantic model that provides unit describers' information.</param>
		/// <param name="unitDescriptions">Descriptions of the units to generate.</param>
		/// <returns>Generated semantic model instance.</returns>
		SemanticModel GenerateUnits(SemanticModel semanticModel, IEnumerable<ISemanticModelUnitDescription> unitDescriptions);
	}

	/// <summary>
	/// A step that a semantic model generator can hold in its Tools collection. It is handed a
	/// SemanticModel and returns nothing, so any effect it has must come from changing that model
	/// in place.
	/// </summary>
	public interface ISemanticModelGeneratorTool
	{
		/// <summary>
		/// Receives the semantic model and returns nothing, so any work is done by changing the
		/// passed model.
		/// </summary>
		void Run(SemanticModel semanticModel);
	}

	/// <summary>
	/// Describes one semantic model unit by its bindings, and is used as the input to
	/// ISemanticModelGenerator.GenerateUnits.
	/// </summary>
	public interface ISemanticModelUnitDescription
	{
		/// <summary>
		/// An array, so callers may receive an empty array and must check for it before reading
		/// elements.
		/// </summary>
		Binding[] Bindings { get; }
	}
}
