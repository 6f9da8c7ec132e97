/*
 * Contract for checking an already parsed semantic model into a ValidationResult.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Errors;

namespace QuaveRen.Server.Validation.Validators
{
	internal interface ISemanticModelValidator
	{
		ValidationResult Validate(SemanticModel model);
	}
}
