/*
 * Keeps each measure expression's parent pointing at the owning measure group: inserts and
 * replacements attach the group, and removals and clears reset the parent to null.
 */
namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class MeasureCollection : ExpressionCollection
    {
        private readonly MeasureGroup _measureGroup;

        internal MeasureCollection( MeasureGroup measureGroup )
        {
            if ( measureGroup == null )
            {
                throw new System.ArgumentNullException( "measureGroup" );
            }
            _measureGroup = measureGroup;
        }

        protected override void ClearItems()
        {
            // Detaches every item while Items still holds them, before the base empties the list.
            foreach( Expression item in Items )
            {
                item.ParentSemanticQueryItem = null;
            }
            base.ClearItems();
        }

        protected override void InsertItem( int index, Expression item )
        {
            base.InsertItem( index, item );
            item.ParentSemanticQueryItem = _measureGroup;
        }

        protected override void RemoveItem( int index )
        {
            Expression expression = Items[index];
            expression.ParentSemanticQueryItem = null;
            base.RemoveItem( index );
        }

        protected override void SetItem( int index, Expression item )
        {
            Expression expression = Items[index];
            // The outgoing item is detached before the swap and the incoming one attached after
            // it, so replacing an item with itself leaves it attached.
            expression.ParentSemanticQueryItem = null;
            base.SetItem( index, item );
            item.ParentSemanticQueryItem = _measureGroup;
        }

    }
}
