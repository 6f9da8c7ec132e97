/*
 * Product codes with explicit, non-contiguous values. Most releases come as consecutive trios of
 * server core, designer add-on and trial, for example 53, 54 and 55. Two single codes, 7213 and
 * 7785, sit far above the rest.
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

        Ar9ServerCoreEdition = 43,
        Ar9DesignerAddon = 44,
        Ar9TrialEdition = 45,

        Ar10ServerCoreEdition = 53,
        Ar10DesignerAddon = 54,
        Ar10TrialEdition = 55,

        Ar11ServerCoreEdition = 64,
        Ar11DesignerAddon = 65,
        Ar11TrialEdition = 66,

        ServerCoreEdition = 77,
        DesignerAddon = 78,
        TrialEdition = 79,

        Ar9JpCore = 7213,

        JpCore = 7785,
    }
}
