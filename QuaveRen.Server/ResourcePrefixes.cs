/// <summary>
/// Embedded resource name prefixes. Each ends with a dot so file names are appended directly.
/// </summary>
internal static class ResourcePrefixes
{
	public const string Root = "QuaveRen.Server.Management.Resources.";
	public const string Scripts = Root + "Scripts.";
	public const string Templates = Root + "Templates.";
	public const string Images = Root + "Images.";
}
