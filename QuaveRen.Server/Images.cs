/// <summary>
/// Embedded resource names, such as "QuaveRen.Server.Management.Resources.Images.Warning.png".
/// </summary>
internal static class Images
{
	/// <summary>
	/// Each name joins the shared image prefix with a file name; both parts are constants, so the
	/// full string is fixed at compile time.
	/// </summary>
	public const string HelpIcon = ResourcePrefixes.Images + "HelpIcon.png";
	public const string Warning = ResourcePrefixes.Images + "Warning.png";
	public const string Filler = ResourcePrefixes.Images + "Filler.png";
	public const string WizardArrow = ResourcePrefixes.Images + "WizardArrow.png";
	/// <summary>
	/// Hovered and active button states are separate image files, one name for each.
	/// </summary>
	public const string WizardButtonHovered = ResourcePrefixes.Images + "WizardButtonHovered.png";
	public const string WizardButtonActive = ResourcePrefixes.Images + "WizardButtonActive.png";
}
