using System;

namespace QuaveRen.DataModel.SemanticModeling.Data
{
	/// <summary>
	/// Represents an error that occurs during query execution when timeout expires.
	/// </summary>
	public class TimeoutException : SemanticException
	{
		#region Public Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="TimeoutException"/> class
		/// with predefined message error and a reference to the inner exception.
		/// </summary>
		/// <param name="e">The exception that is the cause of the current exception.</param>
		public TimeoutException(Exception e)
			: base("Execution aborted because timeout expired.", e)
		{
		}

		#endregion
	}
}
