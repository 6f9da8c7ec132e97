/*
 * Lists the value selection modes: None, Dropdown or List.
 */
namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public enum ValueSelection
    {
        None,
        Dropdown,
        List
    }
}
