using System;
using System.Linq.Expressions;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Provides the base class for all data source views.
	/// </summary>
	/// <remarks>
	/// This class defines common properties for all data sources. Data sources may expose
	/// additional properties used by the database client.
	/// </remarks>
	public abstract class DataSourceView
	{
		private string _name;
		private string _provider;
		private string _description;

		private readonly DataSourceCollection _dataSources;

		/// <summary>
		/// Initializes a new instance of <see cref="DataSourceView"/>
		/// </summary>
		protected DataSourceView()
		{
			// Name, Provider and Description start as empty strings and their setters turn null
			// into empty, so readers never see null. SchemaVersion has no such guard and can be
			// null.
			_name = String.Empty;
			_provider = String.Empty;
			_description = String.Empty;

            // The collection gets this view as its owner so that data sources added later can
            // reach back to it.
            _dataSources = new DataSourceCollection(this);
		}

#region Properties

		/// <summary>
		/// Gets or sets the name of the data source view.
		/// </summary>
		/// <value>
		/// A <see cref="String"/> that represents the name of the data source view.
		/// </value>
		public string Name
		{
			get
			{
				return _name;
			}

			set
			{
				// Null is stored as an empty string, so callers can compare Name without a null
				// check.
				if (value == null)
				{
					value = String.Empty;
				}

				_name = value;
			}
		}

		/// <summary>
		/// Gets or sets the schema version targeted by the data source view instance.
		/// </summary>
		/// <value>
		/// A <see cref="String"/> that represents the schema version targeted by the data source view instance.
		/// </value>
		/// <remarks>
		/// This property allows specifying that the data source view instance is written for an
		/// older schema version. For more information, see the DataSourceView element documentation.
		/// </remarks>
		public string SchemaVersion { get; set; }

		/// <summary>
		/// Gets or sets the provider name of the data source view.
		/// </summary>
		/// <value>
		/// A <see cref="String"/> that represents the provider name of the data source view.
		/// </value>
		public string Provider
		{
			get
			{
				return _provider;
			}

			set
			{
				// Same null-to-empty rule as Name, so Provider is never null.
				if (value == null)
				{
					value = String.Empty;
				}

				_provider = value;
			}
		}

		/// <summary>
		/// Gets or sets the description of the data source view.
		/// </summary>
		/// <value>
		/// A <see cref="String"/> that represents the description of the data source view.
		/// </value>
		public string Description
		{
			get
			{
				return _description;
			}

			set
			{
				// Same null-to-empty rule as Name, so Description is never null.
				if (value == null)
				{
					value = String.Empty;
				}

				_description = value;
			}
		}

		/// <summary>
		/// Gets the data sources the data source view is built upon.
		/// </summary>
		/// <value>
		/// A <see cref="DataSourceCollection"/> that represents the data sources the data source view is built upon.
		/// </value>
		public DataSourceCollection DataSources
		{
			// Only a getter is exposed, so the owned collection is never replaced; callers change
			// its contents instead.
			get { return _dataSources; }
		}

#endregion

	}
}
