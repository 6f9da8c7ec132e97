/*
 * Names the content kinds for which ValidatorFactory is asked to build validators.
 */
namespace QuaveRen.Server.Validation
{
	public enum ResourceType
	{
		SemanticModel,
		SemanticReport,
		StrykerReport,
		ActiveReport,
		CodeBasedSectionReport,
		Theme,
		Style,
		Assembly,
		StyleSheet
	}
}
