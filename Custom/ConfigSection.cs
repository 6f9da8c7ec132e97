/*
 * Two enums: configuration sections, and three cross-domain states from NotFound to Suitable.
 */
namespace Custom
{
	enum ConfigSection
	{
		WebExtensions,
		ServiceModel,
	}

	enum CrossDomainState
	{
		NotFound,
		NotSuitable,
		Suitable
	}
}
