/*
 * A binding of the relation type that carries the relation end it binds to. The parameterless
 * constructor leaves that end null and passes no name to the base.
 */
namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class RelationBinding : Binding
    {
        private RelationEnd _relationEnd;

        public RelationBinding()
            : base( BindingType.Relation )
        {
        }

        public RelationBinding( string name, RelationEnd relationEnd )
            : base( BindingType.Relation, name )
        {
            _relationEnd = relationEnd;
        }

        public RelationEnd RelationEnd
        {
            get { return _relationEnd; }
            set { _relationEnd = value; }
        }

    }
}
