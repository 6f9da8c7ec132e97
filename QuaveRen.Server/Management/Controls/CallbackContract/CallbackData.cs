using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Management.Controls.CallbackContract
{
	/// <summary>
	/// Implements base behavior of the data that is returned by the callbackable control.
	/// </summary>
	[DataContract]
	[KnownType(typeof(FailCallbackData))]
	[KnownType(typeof(SuccessCallbackData))]
	abstract class CallbackData
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="CallbackData"/> class.
		/// </summary>
		protected CallbackData()
		{
			// Set here so callers can use a collection initializer on Values. Data contract
			// deserialization does not run constructors, so a deserialized instance without this
			// member has null Values.
			Values = new Dictionary<string, object>();
		}

		/// <summary>
		/// Gets or sets collection of key\value pairs that stores the returned data.
		/// </summary>
		[DataMember]
		public Dictionary<string, object> Values { get; set; }
	}

	/// <summary>
	/// Serializable object that contains a result of the callback request.
	/// Serialized and returned to the client.
	/// </summary>
	[DataContract]
	sealed class CallbackResult
	{
		/// <summary>
		/// Shared by every control in the application domain.
		/// </summary>
		static readonly List<Type> _knownTypes = new List<Type>();

		public static string UnknownCommand = "UNKNOWN";

		#region Properties (2)
		
		/// <summary>
		/// Gets a collection of types, that can be returned by the callback.
		/// </summary>
		public static IEnumerable<Type> KnownTypes
		{
			// Returns a copy, so callers cannot change the registry through this property.
			get { return _knownTypes.ToArray(); }
		}

		/// <summary>
		/// Gets or sets callback status.
		/// </summary>
		[DataMember]
		public CallbackStatus Status { get; set; }

		/// <summary>
		/// Gets or sets if <see cref="Status"/> equals <see cref="CallbackStatus.Success"/>, then this property sets to the name of the callback command,
		/// otherwise to <see cref="CallbackResult.UnknownCommand"/>.
		/// </summary>
		[DataMember]
		public string CommandName { get; set; }

		/// <summary>
		/// Gets or sets data returned by callback.
		/// </summary>
		[DataMember]
		public CallbackData Data { get; set; }
		#endregion Properties

		#region Methods (1)

		/// <summary>
		/// Adds a new type at to collection of object known types.
		/// </summary>
		/// <typeparam name="TResultType">Type that can be returned by the callback.</typeparam>
		public static void RegisterKnownType<TResultType>()
		{
			var type = typeof(TResultType);
			// Duplicates are skipped, so registering from several static constructors is harmless.
			if (!_knownTypes.Contains(type))
			{
				_knownTypes.Add(type);
			}
		}

		#endregion Methods
	}

	/// <summary>
	/// Contains data of the callback request, that is going to executing.
	/// </summary>
	[DataContract]
	class CallbackRequest
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="CallbackRequest"/> class.
		/// </summary>
		public CallbackRequest()
		{
			// As with Values, an incoming request that lacks this member deserializes with null
			// CommandArgs, because the constructor is not run.
			CommandArgs = new Dictionary<string, string>();
		}

		/// <summary>
		/// Gets or sets callback command name.
		/// </summary>
		[DataMember]
		public string CommandName { get; set; }

		/// <summary>
		/// Gets or sets a collection of arguments to pass to the callback command.
		/// </summary>
		[DataMember]
		public Dictionary<string, string> CommandArgs { get; set; }
	}

	/// <summary>
	/// Represents a result of the callback, that has an ERROR status.
	/// </summary>
	[DataContract]
	sealed class FailCallbackData : CallbackData
	{
		/// <summary>
		/// Gets or sets occurred exception error message.
		/// </summary>
		[DataMember]
		public string ErrorMessage { get; set; }
	}

	/// <summary>
	/// Represents a result of the callback, that has a SUCCESS status.
	/// </summary>
	[DataContract]
	sealed class SuccessCallbackData : CallbackData
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SuccessCallbackData"/> class.
		/// </summary>
		public SuccessCallbackData()
		{
			
		}
	}
}
