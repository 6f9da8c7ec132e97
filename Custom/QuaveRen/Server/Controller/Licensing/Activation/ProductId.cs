/*
 * Gives each product edition a fixed numeric id; the values are explicit, so reordering members
 * leaves them unchanged.
 */
namespace QuaveRen.Server.Controller.Licensing.Activation
{
	internal enum ProductId
	{
		SmallBusinessEdition = 16,
		EnterpriseEdition = 17,
		SoftAndSaaSEdition = 18,
		EnterpriseEditionAgent = 19,
		SoftAndSaaSAgent = 20,
		TrialEditionOfV1 = 21,
		Ar8ServerCoreEdition = 39,
		Ar8DesignerAddon = 40,
		Ar8TrialEdition = 41,
		ServerCoreEdition = 43,
		DesignerAddon = 44,
		TrialEdition = 45,
	}
}
