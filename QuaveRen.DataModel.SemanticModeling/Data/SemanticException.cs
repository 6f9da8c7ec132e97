using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace QuaveRen.DataModel.SemanticModeling.Data
{
	/// <summary>
	/// Represents an error occurred during query execution. 
	/// </summary>
	[Serializable]
	public class SemanticException : Exception
	{
		#region Public Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="SemanticException"/> class.
		/// </summary>
		public SemanticException() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="SemanticException"/> class 
		/// with a specified error message.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public SemanticException(string message) : base(message) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="SemanticException"/> class 
		/// with a specified error message and a reference to the inner exception 
		/// that is the cause of this exception.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception.</param>
		public SemanticException(string message, Exception innerException) : base(message, innerException) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="SemanticException"/> class 
		/// with a specified error message and a collection of <see cref="Error"/>.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="errors">The collection of <see cref="Error"/>.</param>
		public SemanticException(string message, IEnumerable<Error> errors)
			: base(message)
		{
			// The errors sequence is kept as given, so a lazy sequence is enumerated again on each
			// read of Errors.
			_errors = errors;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SemanticException"/> class 
		/// with a specified error message, a reference to the inner exception 
		/// that is the cause of this exception and the query that caused the exception. 
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception.</param>
		/// <param name="innerQuery">The query that caused the exception.</param>
		public SemanticException(string message, Exception innerException, string innerQuery)
			: base(message, innerException)
		{
			// A null query is allowed, and ToString then omits the query block.
			_innerQuery = innerQuery;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SemanticException"/> class 
		/// with a specified error message, a collection of <see cref="Error"/> and the query that 
		/// caused the exception. 
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="errors">The collection of <see cref="Error"/>.</param>
		/// <param name="innerQuery">The query that caused the exception.</param>
		public SemanticException(string message, IEnumerable<Error> errors, string innerQuery)
			: base(message)
		{
			_errors = errors;
			// This overload sets both errors and query, which no other constructor does together.
			this._innerQuery = innerQuery;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SemanticException"/> class with serialized data.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
		protected SemanticException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// These keys must match those written in GetObjectData; a rename on one side breaks
			// deserialization of the other.
			_innerQuery = info.GetString(Serializable.InnerQuery);
			// Errors are stored as numbered entries such as Error0 and Error1 with a separate
			// count, since an IEnumerable cannot be serialized directly.
			var count = info.GetInt32(Serializable.ErrorsCount);
			var errors = new List<Error>(count);
			for (int i = 0; i < count; i++)
			{
				errors.Add((Error)info.GetValue(Serializable.Error + i, typeof(Error)));
			}
			// After deserialization Errors is never null; an exception with no errors comes back
			// as an empty list.
			_errors = errors;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// When overridden in a derived class, sets the <see cref="SerializationInfo"/>
		/// with information about the exception.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(Serializable.InnerQuery, this._innerQuery);
			// The count is taken while enumerating, so a sequence without a known length is still
			// written correctly.
			var count = 0;
			// Null errors are written as a count of zero, which is why null turns into an empty
			// list after deserialization.
			if (_errors != null)
			{
				foreach (var error in _errors)
				{
					info.AddValue(Serializable.Error + count, error, typeof(Error));
					count++;
				}
			}
			// The count is written last because it is known only after the loop.
			info.AddValue(Serializable.ErrorsCount, count);
		}

		#endregion

		#region ToString Method

		/// <summary>
		/// Returns a string representation of the current exception.
		/// </summary>
		/// <returns>A string representation of the current exception.</returns>
		public override string ToString()
		{
			var result = base.ToString();
			// Without a query the text is exactly the base exception text.
			if (InnerQuery == null)
			{
				return result;
			}
			return result + Environment.NewLine + "InnerQuery: " +
					Environment.NewLine + InnerQuery;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets a collection of <see cref="Error"/>.
		/// </summary>
		public IEnumerable<Error> Errors { get { return _errors; } }

		/// <summary>
		/// Gets the query that caused the exception.
		/// </summary>
		public string InnerQuery { get { return _innerQuery; } }

		#endregion

		#region Private Class Serializable

		/// <summary>
		/// Defines the serialization constants.
		/// </summary>
		private static class Serializable
		{
			/// <summary>
			/// These strings are serialization keys; changing them breaks reading data written with
			/// the old keys.
			/// </summary>
			public const string InnerQuery = "InnerQuery";
			public const string ErrorsCount = "ErrorsCount";
			/// <summary>
			/// Used as a prefix, with the item index appended.
			/// </summary>
			public const string Error = "Error";
		}

		#endregion

		/// <summary>
		/// Readonly so that only constructors, including the deserialization one, can set these.
		/// </summary>
		private readonly IEnumerable<Error> _errors;
		private readonly string _innerQuery;
	}

}
