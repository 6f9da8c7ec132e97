/*
 * Holds the parameters of one semantic query. The query is attached to each parameter on insert or
 * replace and cleared on removal or clear, so a parameter reaches its query only while it is a
 * member.
 */
using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class ParameterCollection : System.Collections.ObjectModel.Collection<Parameter>
    {
        private readonly SemanticQuery _semanticQuery;

        internal ParameterCollection( SemanticQuery semanticQuery )
        {
            if ( semanticQuery == null )
            {
                throw new System.ArgumentNullException( "semanticQuery" );
            }
            _semanticQuery = semanticQuery;
        }

        /// <summary>
        /// Each item passes through Add and then InsertItem, so the items are attached in sequence
        /// order.
        /// </summary>
        public void AddRange( IEnumerable<Parameter> enumerable )
        {
            foreach ( Parameter item in enumerable )
            {
                Add( item );
            }
        }

        protected override void ClearItems()
        {
            foreach ( Parameter parameters in Items )
            {
                parameters.SemanticQuery = null;
            }
            base.ClearItems();
        }

        protected override void InsertItem( int index, Parameter item )
        {
            base.InsertItem( index, item );
            item.SemanticQuery = _semanticQuery;
        }

        protected override void RemoveItem( int index )
        {
            Parameter parameter = Items[index];
            parameter.SemanticQuery = null;
            base.RemoveItem( index );
        }

        protected override void SetItem( int index, Parameter item )
        {
            // The outgoing parameter is detached before the base swap and the incoming one
            // attached after it.
            Parameter parameter = Items[index];
            parameter.SemanticQuery = null;
            base.SetItem( index, item );
            item.SemanticQuery = _semanticQuery;
        }

    }
}
