using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Data;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents a factory of architect specific data sources.
	/// </summary>
	/// <remarks>DataSource represents an abstract non initialized data source which does not refer to any connection</remarks>
	public abstract class DataSource
	{
		/// <summary>
		/// Returns a new <see cref="IDbConnection"/> object.
		/// </summary>
		public abstract IDbConnection CreateConnection();

		/// <summary>
		/// Gets or sets the name of current <see cref="DataSource"/> instance.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the connection string value of the SchemaProvider.
		/// </summary>
		public string ConnectionString { get; set; }

		/// <summary>
		/// Gets or sets the type of the provider.
		/// </summary>
		public string Provider { get; set; }

		/// <summary>
		/// Gets or sets the description of the data source.
		/// </summary>
		public string Description { get; set; }
	}

	/// <summary>
	/// Represents a collection of <see cref="DataSource"/> objects.
	/// </summary>
	public class DataSourceCollection : List<DataSource>
	{
		/// <summary>
		/// Set in the constructor and never null.
		/// </summary>
		private readonly DataSourceView _dataSourceView;

		/// <summary>
		/// Initializes a new instance of the <see cref="DataSourceCollection"/> class.
		/// </summary>
		/// <param name="dataSourceView">A <see cref="DataSourceView"/> object.</param>
		public DataSourceCollection(DataSourceView dataSourceView)
		{
			// Every collection must belong to a view.
			if (dataSourceView == null)
			{
				throw new System.ArgumentNullException("dataSourceView");
			}
			_dataSourceView = dataSourceView;
		}

		/// <summary>
		/// Gets a <see cref="DataSourceView"/> object.
		/// </summary>
		/// <value>The <see cref="DataSourceView"/>.</value>
		public DataSourceView DataSourceView
		{
			get { return _dataSourceView; }
		}

		/// <summary>
		/// Searches for the <see cref="DataSource"/> with the specified name.
		/// </summary>
		/// <param name="name">The name of the <see cref="DataSource"/> to locate.</param>
		/// <returns>
		/// The <see cref="DataSource"/> with the specified name if the specified value exists;
		/// otherwise, null.
		/// </returns>
		public DataSource Find(string name)
		{
			// The first match by exact, case-sensitive name is returned; null matches a source
			// whose Name is null.
			foreach (var item in this)
			{
				if (name == item.Name)
				{
					return item;
				}
			}
			return null;
		}
	}
}
