/*
 * Lists three binding targets: a table, a column or a relation.
 */
namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public enum BindingType
    {
        Table,
        Column,
        Relation
    }
}
