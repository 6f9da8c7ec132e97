using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using QuaveRen.Server.Extensions;

namespace QuaveRen.Server.Validation
{
	/// <summary>
	/// The Result of validating an object.
	/// </summary>
	[Serializable]
	public sealed class ValidationResult
	{
		/// <summary>
		/// Returns a new instance of the <see cref="ValidationResult"/> type representing a successful validation.
		/// </summary>
		public static ValidationResult Success => new ValidationResult();

		/// <summary>
		/// Set only by the resource-based FatalError; null on every other result, including merged
		/// and cloned ones.
		/// </summary>
		internal string MessageResourceName { get; private set; }
		internal object[] MessageInserts { get; private set; }

		/// <summary>
		/// Gets a collection of warning messages.
		/// </summary>
		public List<string> Warnings => _warnings;

		/// <summary>
		/// Gets a collection of error messages.
		/// </summary>
		public List<string> Errors => _errors;

		/// <summary>
		/// Gets or sets a flag indicating if the validation has any fatal errors.
		/// </summary>
		public bool HasFatalErrors { get; set; }

		/// <summary>
		/// Merges the provided Result into this.
		/// </summary>
		/// 
		/// <param name="result">The <see cref="ValidationResult"/> to merge.</param>
		public void MergeWith(ValidationResult result)
		{
			// Appends without removing duplicates, so merging the same result twice lists its
			// messages twice.
			_errors.AddRange(result.Errors);
			_warnings.AddRange(result.Warnings);
			// A fatal flag is sticky: once true, merging a non-fatal result never clears it.
			HasFatalErrors |= result.HasFatalErrors;
		}

		/// <summary>
		/// Clones this <see cref="ValidationResult"/> object returning a new deeply copied instance.
		/// </summary>
		/// 
		/// <returns>The cloned <see cref="ValidationResult"/> object.</returns>
		public ValidationResult Clone()
		{
			// Copies only messages and the fatal flag; MessageResourceName and MessageInserts stay
			// null on the copy.
			var result = new ValidationResult();
			result._errors.AddRange(_errors);
			result._warnings.AddRange(_warnings);
			result.HasFatalErrors = HasFatalErrors;
			return result;
		}

		/// <summary>
		/// Returns a new <see cref="ValidationResult"/> instance with an error message and HasFatalError flag enabled.
		/// </summary>
		/// 
		/// <param name="messages">The messages that gets added to the Errors collection.</param>
		/// 
		/// <returns>The <see cref="ValidationResult"/> object.</returns>
		public static ValidationResult FatalError(params string[] messages)
		{
			// The result is fatal even when no messages are passed and Errors stays empty.
			var result = new ValidationResult {HasFatalErrors = true};
			result.Errors.AddRange(messages);
			return result;
		}

		internal static ValidationResult FatalError(ResourceManager resourceManager, string messageResourceName, params object[] messageInserts)
		{
			// Keeps the resource name and inserts beside the formatted text so a
			// ValidationException can re-attach the message through AddLocalizedMessage.
			return new ValidationResult
			{
				HasFatalErrors = true,
				Errors = {string.Format(resourceManager.GetString(messageResourceName), messageInserts)},
				MessageResourceName = messageResourceName,
				MessageInserts = messageInserts
			};
		}

		/// <summary>
		/// Returns a validation result instance representing exception. Also, searches for the 
		/// information in the Data property first.
		/// </summary>
		/// <param name="exception">The exception to figure out the error message.</param>
		/// <returns>The created validation result instance.</returns>
		public static ValidationResult FromException(Exception exception)
		{
			// Lookup order is "Errors", then "Error", then the exception message, so a populated
			// Data entry always wins over Message.
			if (exception.Data.Contains("Errors"))
			{
				// The "Errors" entry must implement IEnumerable<string>; any other type makes this
				// cast throw.
				return FatalError(((IEnumerable<string>)exception.Data["Errors"]).ToArray());
			}
			if (exception.Data.Contains("Error"))
			{
				return FatalError(exception.Data["Error"].ToString());
			}

			return FatalError(exception.Message);
		}

		private readonly List<string> _warnings = new List<string>();
		private readonly List<string> _errors = new List<string>();
	}
}
