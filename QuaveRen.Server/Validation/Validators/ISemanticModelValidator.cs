using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Errors;


namespace QuaveRen.Server.Validation.Validators
{
	/// <summary>
	/// Provides methods for model validation.
	/// </summary>
	/// <remarks>Defines the minimal set of methods needed to validate <see cref="SemanticModel"/>.</remarks>
	internal interface ISemanticModelValidator
	{
		/// <summary>
		/// Validates model and returns result.
		/// </summary>
		/// <param name="model">Semantic model.</param>
		/// <returns>Validation result.</returns>
		ValidationResult Validate(SemanticModel model);
	}
}
