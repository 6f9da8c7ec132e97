/*
 * Holds the perspectives of one semantic model and can test membership by name. Each perspective's
 * SemanticModel is set on insert or replace and cleared on removal or clear.
 */
using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class PerspectiveCollection : System.Collections.ObjectModel.Collection<Perspective>
    {
        private readonly SemanticModel _semanticModel;

        internal PerspectiveCollection( SemanticModel semanticModel )
        {
            if ( semanticModel == null )
            {
                throw new System.ArgumentNullException( "semanticModel" );
            }
            _semanticModel = semanticModel;
        }

        /// <summary>
        /// Each item goes through Add and InsertItem, so every one of them ends up attached to this
        /// model.
        /// </summary>
        public void AddRange( IEnumerable<Perspective> enumerable )
        {
            foreach ( Perspective item in enumerable )
            {
                Add( item );
            }
        }

        protected override void ClearItems()
        {
            foreach ( Perspective perspective in Items )
            {
                perspective.SemanticModel = null;
            }
            base.ClearItems();
        }

        protected override void InsertItem( int index, Perspective item )
        {
            base.InsertItem( index, item );
            item.SemanticModel = _semanticModel;
        }

        protected override void RemoveItem( int index )
        {
            Perspective perspective = Items[index];
            perspective.SemanticModel = null;
            base.RemoveItem( index );
        }

        protected override void SetItem( int index, Perspective item )
        {
            // The old perspective is detached before the swap and the new one attached after it,
            // so replacing a perspective with itself leaves it attached.
            Perspective perspective = Items[index];
            perspective.SemanticModel = null;
            base.SetItem( index, item );
            item.SemanticModel = _semanticModel;
        }

        /// <summary>
        /// Compares names with the string equality operator, which is exact and case-sensitive:
        /// "Sales" does not match "sales". Perspective names are never null, so a null argument
        /// returns false.
        /// </summary>
        public bool Contains( string perspectiveName )
        {
            foreach ( Perspective perspective in this )
            {
                if ( perspectiveName == perspective.Name )
                {
                    return true;
                }
            }
            return false;
        }
    }
}
