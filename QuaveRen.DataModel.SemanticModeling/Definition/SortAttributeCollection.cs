/*
 * Holds the sort attributes of one entity. Each item's Entity is set on insert or replace and
 * cleared on removal or clear, and through SortAttribute this also updates each item's attribute
 * reference.
 */
using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class SortAttributeCollection : System.Collections.ObjectModel.Collection<SortAttribute>
    {
        private readonly Entity _entity;

        internal SortAttributeCollection( Entity entity )
        {
            if ( entity == null )
            {
                throw new System.ArgumentNullException( "entity" );
            }
            _entity = entity;
        }

        public void AddRange( IEnumerable<SortAttribute> enumerable )
        {
            foreach ( SortAttribute item in enumerable )
            {
                Add( item );
            }
        }

        protected override void ClearItems()
        {
            // Detaches all items before the base empties the list.
            foreach ( SortAttribute attribute in Items )
            {
                attribute.Entity = null;
            }
            base.ClearItems();
        }

        protected override void InsertItem( int index, SortAttribute item )
        {
            base.InsertItem( index, item );
            item.Entity = _entity;
        }

        protected override void RemoveItem( int index )
        {
            SortAttribute attribute = Items[index];
            attribute.Entity = null;
            base.RemoveItem( index );
        }

        protected override void SetItem( int index, SortAttribute item )
        {
            // The old item is detached before the swap and the new one attached after it, so
            // replacing an item with itself keeps it attached.
            SortAttribute attribute = Items[index];
            attribute.Entity = null;
            base.SetItem( index, item );
            item.Entity = _entity;
        }

    }
}
