/*
 * Lists sort directions, with None meaning no ordering.
 */
namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public enum SortDirection
    {
        None,
        Ascending,
        Descending
    }
}
