/*
 * A sort entry that keeps its attribute reference's Entity equal to its own: whichever of Entity
 * or AttributeReference is set second, the pair ends up in step. The model comes from the entity,
 * which SortAttributeCollection sets.
 */
namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class SortAttribute : SemanticModelItem
    {
        private Entity _entity;
        private AttributeReference _attributeReference;
        private SortDirection _sortDirection;

        public Entity Entity
        {
            get { return _entity; }
            internal set
            {
                _entity = value;
                if ( _attributeReference != null )
                {
                    // Removing the item from the collection sets Entity to null, which also clears
                    // the reference's entity.
                    _attributeReference.Entity = _entity;
                }
            }
        }

        public AttributeReference AttributeReference
        {
            get { return _attributeReference; }
            set
            {
                _attributeReference = value;
                if ( _attributeReference != null)
                {
                    _attributeReference.Entity = _entity;
                }
            }
        }

        public SortDirection SortDirection
        {
            get { return _sortDirection; }
            set { _sortDirection = value; }
        }

        public override SemanticModel SemanticModel
        {
            get
            {
                if( _entity == null )
                    return null;
                return _entity.SemanticModel;
            }
    		internal set
    		{
    			throw new System.NotSupportedException( );
    		}
        }
    }
}
