namespace QuaveRen.Server.Management.Hospital
{
	/// <summary>
	/// The cross-domain checks of the site's diagnostics. None is left (the site serves no
	/// cross-domain policy files); the diagnostics list it like the other fixtures.
	/// </summary>
	sealed class CrossDomainFixture
	{
	}
}
