/*
 * Holds the measure groups of one semantic query and keeps each group's SemanticQuery in step with
 * membership: set on insert and replace, cleared on removal and clear.
 */
using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class MeasureGroupCollection : System.Collections.ObjectModel.Collection<MeasureGroup>
    {
        private readonly SemanticQuery _semanticQuery;

        internal MeasureGroupCollection( SemanticQuery semanticQuery )
        {
            if ( semanticQuery == null )
            {
                throw new System.ArgumentNullException( "semanticQuery" );
            }
            _semanticQuery = semanticQuery;
        }

        /// <summary>
        /// Each item goes through Add and so through InsertItem, which attaches it; a null sequence
        /// throws when the loop starts.
        /// </summary>
        public void AddRange( IEnumerable<MeasureGroup> enumerable )
        {
            foreach ( MeasureGroup item in enumerable )
            {
                Add( item );
            }
        }

        /// <summary>
        /// The new group points at this query but is not added to the collection, so the caller
        /// must still Add it.
        /// </summary>
        public MeasureGroup CreateGroup()
        {
            return new MeasureGroup{ SemanticQuery=_semanticQuery };
        }

        protected override void ClearItems()
        {
            foreach ( MeasureGroup measures in Items )
            {
                measures.SemanticQuery = null;
            }
            base.ClearItems();
        }

        protected override void InsertItem( int index, MeasureGroup item )
        {
            base.InsertItem( index, item );
            item.SemanticQuery = _semanticQuery;
        }

        protected override void RemoveItem( int index )
        {
            MeasureGroup measure = Items[index];
            measure.SemanticQuery = null;
            base.RemoveItem( index );
        }

        protected override void SetItem( int index, MeasureGroup item )
        {
            // Replacing an item with itself detaches it and then re-attaches it, so it stays
            // attached.
            MeasureGroup measure = Items[index];
            measure.SemanticQuery = null;
            base.SetItem( index, item );
            item.SemanticQuery = _semanticQuery;
        }

    }
}
