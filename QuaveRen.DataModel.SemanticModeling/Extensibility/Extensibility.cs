using System;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticModeling.Serialization;

namespace QuaveRen.DataModel.SemanticModeling.Extensibility
{
	/// <summary>
	/// Defines data model provider capabilities.
	/// </summary>
	public interface IDataSourceViewProvider : IDbProviderFactory, IBindingFactory
	{
		/// <summary>
		/// Creates reader of data source view.
		/// </summary>
		/// <returns>Data source view reader instance.</returns>
		IDataSourceViewReader CreateReader();

		/// <summary>
		/// Creates writer of data source view.
		/// </summary>
		/// <returns>Data source view writer instance.</returns>
		IDataSourceViewWriter CreateWriter();

		/// <summary>
		/// Creates helper for data source view generation.
		/// </summary>
		/// <returns>Data source view generation helper instance.</returns>
		IDataSourceViewGenerator CreateDataSourceViewGenerator(string provider);

		/// <summary>
		/// Creates helper for semantic model generation.
		/// </summary>
		/// <returns>Semantic model generation helper instance.</returns>
		ISemanticModelGenerator CreateSemanticModelGenerator();
	}

	/// <summary>
	/// Defines <c>DataSourceView</c> deserialization capabilities.
	/// </summary>
	public interface IDataSourceViewReader
	{
		/// <summary>
		/// Reads data source view and its children from the stream.
		/// </summary>
		DataSourceView Read(LancerXmlReader reader);

		/// <summary>
		/// Reads binding from the stream.
		/// </summary>
		/// <param name="reader">Serialization stream.</param>
		/// <returns>Binding.</returns>
		Binding ReadBinding(LancerXmlReader reader);
	}

	/// <summary>
	/// Defines <c>DataSourceView</c> serialization capabilities.
	/// </summary>
	public interface IDataSourceViewWriter
	{
		/// <summary>
		/// Writes data source view and its children to the stream.
		/// </summary>
		void Write(DataSourceView dataSourceView, LancerXmlWriter writer);

		/// <summary>
		/// Writes binding to the stream.
		/// </summary>
		void WriteBinding(Binding binding, LancerXmlWriter reader);
	}

	/// <summary>
	/// Defines objects that are able to build <c>IDbCommand</c> object from current state.
	/// </summary>
	public interface IDbCommandBuilder
	{
		/// <summary>
		/// Builds <c>IDbCommand</c> instance by the current state.
		/// </summary>
		/// <returns><c>IDbCommand</c> instance.</returns>
		IDbCommand BuildCommand();
	}

	/// <summary>
	/// Defines DbProvider capabilities.
	/// </summary>
	public interface IDbProviderFactory
	{
		/// <summary>
		/// Creates a new instance of a <c>IDbConnection</c> class for the current provider using the specified data source view.
		/// </summary>
		/// <param name="dataSourceView">Data source view that defines connection info.</param>
		/// <returns><c>IDbConnection</c> instance for the current provider.</returns>
		IDbConnection CreateConnection(DataSourceView dataSourceView);

		/// <summary>
		/// Creates a new instance of an object that impements <c>IDbCommandBuilder</c> interface.
		/// </summary>
		/// <param name="serviceProvider">Service provider.</param>
		/// <param name="dataSourceView">Data source view to use.</param>
		/// <returns> <c>IDbCommandBuilder</c> implementation instance.</returns>
		IDbCommandBuilder CreateCommandBuilder(IServiceProvider serviceProvider, DataSourceView dataSourceView);
	}

	/// <summary>
	/// Defines basic services to provide for builder helper objects like unit describers or connections.
	/// </summary>
	public interface IServiceProvider
	{
		/// <summary>
		/// Gets the service object of the specified type.
		/// </summary>
		/// <typeparam name="T">The type the service to get.</typeparam>
		/// <returns>A service object of type <typeparamref name="T"/>, or <c>null</c> if there is no service object of type <typeparamref name="T"/>.</returns>
		T Get<T>() where T : class;
	}

	/// <summary>
	/// Represents a user context which is usually a part of <c>DataSourceView</c>.
	/// </summary>
	/// <remarks>
	/// While data model desinger doesn't know implementation of this interface, it relies on <c>CommandParameters</c>
	/// and <c>RelationEndParamters</c> properties of <c>DataSourceView</c> having types that are convertible to each other:
	/// 
	/// <code>
	/// IDictionary&lt;,&gt; <br/>
	/// IEnumerable&lt;KeyValuePair&lt;,&gt;&gt; <br/>
	/// object.
	/// </code>
	/// </remarks>
	public interface IUserContext
	{
		/// <summary>
		/// Gets context parameter by its name.
		/// </summary>
		/// <param name="key">Name of context parameter.</param>
		/// <returns>Context parameter value.</returns>
		string GetValue(string key);

		/// <summary>
		/// Gets list of context parameter values by its name.
		/// </summary>
		/// <param name="key">Name of context parameter.</param>
		/// <returns>List of context parameter values.</returns>
		string[] GetValues(string key);
	}

	/// <summary>
	/// Represents object that provides infotmation about current user.
	/// </summary>
	public interface IUserContextProvider
	{
		/// <summary>
		/// Gets current user context.
		/// </summary>
		/// <returns>Current user context.</returns>
		IUserContext GetUserContext();
	}

	/// <summary>
	/// Represents SQL basic types commonly used by SQL-compliant data providers.
	/// </summary>
	[Flags]
	public enum SqlDataType
	{
		/// <summary>
		/// A null value or no type.
		/// </summary>
		Null = 0x0,

		/// <summary>
		/// The date and time data ranging in value from January 1, 0100 to December 31, 9999.
		/// </summary>
		DateTime = 0x1,

		/// <summary>
		/// The floating point number within the range of -3.40E +38 through 3.40E +38.
		/// </summary>
		Float = 0x4,

		/// <summary>
		/// A simple type representing values with 28-29 significant digits.
		/// </summary>
		Decimal = 0x8,

		/// <summary>
		/// Integral data type representing signed 16-bit integers with values between -2<sup>15</sup> (-32,768) and 2<sup>15</sup>-1 (32,767).
		/// </summary>
		Short = 0x10,

		/// <summary>
		/// The signed 32-bit integer with values between -2<sup>31</sup> (-2,147,483,648) and 2<sup>31</sup>-1 (2,147,483,647).
		/// </summary>
		Integer = 0x20,

		/// <summary>
		/// Integral data type representing signed 64-bit integers with values between -2<sup>63</sup> (-9,223,372,036,854,775,808) and 2<sup>63</sup>-1 (9,223,372,036,854,775,807).
		/// </summary>
		Long = 0x40,

		/// <summary>
		/// The logical Boolean type.
		/// </summary>
		Boolean = 0x80,

		/// <summary>
		/// A variable-length stream of characters.
		/// </summary>
		String = 0x100,

		/// <summary>
		/// A variable-length stream of binary data.
		/// </summary>
		Binary = 0x200,

		/// <summary>
		/// The <c>EntityKey</c> object type, used with the <c>DbParameter.DbType</c> property.
		/// </summary>
		EntityKey = 0x400,

		/// <summary>
		/// The Boolean object type, used with the <c>DbParameter.SqlDbType</c> property.
		/// </summary>
		SystemBoolean = 0x800,

		/// <summary>
		/// The Guid object type, used with the <c>DbParameter.SqlDbType</c> property.
		/// </summary>
		SystemGuid = 0x1000,

		/// <summary>
		/// The <c>Object</c> object type, used with the <c>DbParameter.SqlDbType</c> property.
		/// </summary>
		Object = 0x2000,

		/// <summary>
		/// Combination of the basic scalar types plus SystemGuid, for use as a mask such as (type
		/// &amp; All) != 0. Null, EntityKey, SystemBoolean and Object are not part of it, so a
		/// value carrying only one of those flags tests as zero against this mask. There is no 0x2
		/// flag, so bit 0x2 is never set by any named member and a new type can take it without
		/// clashing. Because the enum is marked Flags, a value such as Integer | Long (0x60) is
		/// representable and must be handled by callers that switch on single members. Any new
		/// member that should count as a general type has to be added to this combination by hand;
		/// nothing here adds it automatically.
		/// </summary>
		All = DateTime | Float | Decimal | Short | Integer | Long | Boolean | String | Binary | SystemGuid,
	}
}
