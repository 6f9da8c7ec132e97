/*
 * A query item that owns a measure list and a subtotal-set list, both created with this group as
 * owner, and names a base entity either directly or by id. Setting BaseEntityId arms a lookup
 * against the semantic model that runs on the next read of BaseEntity.
 */
namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class MeasureGroup : SemanticQueryItem
    {
        private SemanticQuery _semanticQuery;
        private Entity _baseEntity;
        private System.Guid _baseEntityId;
        private bool _resolveBaseEntity;
        private readonly MeasureCollection _measures;
        private readonly SubtotalSetCollection _subtotalSets;

        public MeasureGroup()
        {
            _measures = new MeasureCollection( this );
            _subtotalSets = new SubtotalSetCollection( this );
        }

        public override SemanticQuery SemanticQuery
        {
            get { return _semanticQuery; }
            internal set { _semanticQuery = value; }
        }

        public Entity BaseEntity
        {
            get
            {
                ResolveEntity();
                return _baseEntity;
            }
            set
            {
                _baseEntity = value;
                // Assigning null leaves the previous id in place.
                if ( _baseEntity != null )
                {
                    _baseEntityId = _baseEntity.Id;
                }
            }
        }

        public System.Guid BaseEntityId
        {
            get { return _baseEntityId; }
            set
            {
                _baseEntityId = value;
                _resolveBaseEntity = true;
            }
        }

        public MeasureCollection Measures
        {
            get { return _measures; }
        }

        public SubtotalSetCollection SubtotalSets
        {
            get { return _subtotalSets; }
        }

        private void ResolveEntity()
        {
            if ( _resolveBaseEntity )
            {
                SemanticModel semanticModel = SemanticModel;
                if ( semanticModel != null )
                {
                    _baseEntity = semanticModel.FindItem<Entity>( _baseEntityId );
                }
                // A failed lookup traces a warning and leaves the flag set, so each later read of
                // BaseEntity retries. When no model is reachable, any entity already held is kept
                // and the flag is cleared.
                if ( _baseEntity == null )
                {
                    Diagnostics.DiagContext.SemanticModeling.TraceWarning( "Unable to resolve item: {0}.", _baseEntityId );
                    return;
                }
                _resolveBaseEntity = false;
            }
        }
    }
}
