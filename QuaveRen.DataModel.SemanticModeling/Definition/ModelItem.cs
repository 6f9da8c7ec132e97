/*
 * Points at one identifiable item of the semantic model, either directly or by id, and belongs to
 * a perspective through which it reaches the model. Setting ItemId arms a lookup that runs on the
 * next read of Item; setting Item copies the item's id without a lookup.
 */
namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class ModelItem : SemanticModelItem
    {
        private Perspective _perspective;
        private IdentifiableItem _item;
        private System.Guid _itemId;
        private bool _resolveItem;

        public ModelItem()
        {
        }

        public ModelItem( IdentifiableItem item )
        {
            if ( item == null )
                throw new System.ArgumentNullException( "item" );
            _item = item;
            // The id is copied here so ItemId matches the item before any lookup.
            _itemId = _item.Id;
        }

        public override SemanticModel SemanticModel
        {
            get
            {
                // The model is reachable only after a perspective has been set on this item, so a
                // lookup before that finds nothing.
                if ( _perspective == null )
                    return null;
                return _perspective.SemanticModel;
            }
            internal set
            {
                throw new System.NotSupportedException( );
            }
        }

        public Perspective Perspective
        {
            get { return _perspective; }
            internal set { _perspective = value; }
        }

        public IdentifiableItem Item
        {
            get 
            {
                ResolveField();
                return _item; 
            }
            set
            {
                _item = value;
                if ( _item != null )
                {
                    _itemId = _item.Id;
                }
            }
        }

        public System.Guid ItemId
        {
            get { return _itemId; }
            set
            {
                _itemId = value;
                _resolveItem = true;
            }
        }

        private void ResolveField()
        {
            if ( _resolveItem )
            {
                SemanticModel semanticModel = SemanticModel;
                if ( semanticModel != null )
                {
                    _item = SemanticModel.FindItem<IdentifiableItem>( _itemId );
                }
                // A failed lookup traces a warning and keeps the flag set, so each later read of
                // Item retries.
                if ( _item == null )
                {
                    Diagnostics.DiagContext.SemanticModeling.TraceWarning( "Unable to resolve item: {0}.", _itemId );
                    return;
                }
                _resolveItem = false;
            }
        }

    }
}
