/// <summary>
/// Embedded resource names, such as "QuaveRen.Server.Management.Resources.Images.Warning.png".
/// </summary>
internal static class Images
{
	public const string HelpIcon = Ns.Images + "HelpIcon.png";
	public const string Warning = Ns.Images + "Warning.png";
	public const string Filler = Ns.Images + "Filler.png";
	public const string WizardArrow = Ns.Images + "WizardArrow.png";
	public const string WizardButtonHovered = Ns.Images + "WizardButtonHovered.png";
	public const string WizardButtonActive = Ns.Images + "WizardButtonActive.png";
}
