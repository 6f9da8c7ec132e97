using System;
using System.Linq;
using QuaveRen.Server.Extensions;

namespace QuaveRen.Server.Validation
{
	/// <summary>
	/// Exception that is thrown when a validation error occurs.
	/// </summary>
	[Serializable]
	public sealed class ValidationException : Exception
	{
		/// <summary>
		/// The constructor is called to create a new instance of ValidationException.
		/// </summary>
		/// 
		/// <param name="validationResult">The <see cref="ValidationResult"/> object containing the error messages.</param>
		public ValidationException(ValidationResult validationResult)
			: base(string.Join("\\n", validationResult.Errors))
		{
			Result = validationResult;
			// Results not built from a resource name carry no localized message and skip this
			// step.
			if (validationResult.MessageResourceName != null)
			{
				this.AddLocalizedMessage(validationResult.MessageResourceName, validationResult.MessageInserts);
			}
		}

		/// <summary>
		/// The constructor is called to create a new instance of ValidationException.
		/// </summary>
		/// 
		/// <param name="message">The error message.</param>
		public ValidationException(string message)
			: base(message)
		{
			// Wraps the message as a single-error fatal result, so Result is never null.
			Result = ValidationResult.FatalError(message);
		}

		/// <summary>
		/// Gets the <see cref="ValidationResult"/> associated with the exception.
		/// </summary>
		public ValidationResult Result { get; private set; }
	}
}
