/*
 * A sort entry of a hierarchy, made of a position, an expression and a direction. Setting
 * FieldName arms a lookup that, on the next read of Expression, fetches the expression at
 * FieldOrder from the owning hierarchy. The name is used only in the warning when that lookup
 * fails. The query is reached through the hierarchy.
 */
namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class SortField : SemanticQueryItem
    {
        private Hierarchy _hierarchy;
        private int _fieldOrder;
        private Expression _expression;
        private string _fieldName;
        private bool _resolveField;
        private SortDirection _sortDirection;

        public SortField()
        {
        }

        public SortField( int fieldOrder, Expression expression, SortDirection sortDirection )
        {
            if ( expression == null )
            {
                throw new System.ArgumentNullException( "expression" );
            }
            _fieldOrder = fieldOrder;
            _expression = expression;
            // The name is copied from the expression so FieldName agrees with it from the start.
            _fieldName = expression.Name;
            _sortDirection = sortDirection;
        }

        public Hierarchy Hierarchy
        {
            get { return _hierarchy; }
            internal set { _hierarchy = value; }
        }

        public override SemanticQuery SemanticQuery
        {
            get
            {
                if( Hierarchy == null )
                    return null;
                return Hierarchy.SemanticQuery;
            }
            internal set
            {
                throw new System.NotSupportedException();
            }
        }

        public int FieldOrder
        {
            get { return _fieldOrder; }
            set { _fieldOrder = value; }
        }

        public Expression Expression
        {
            get 
            { 
                ResolveExpression();
                return _expression;
            }
            set 
            { 
                _expression = value;
                if ( _expression != null )
                {
                    _fieldName = _expression.Name;
                }
            }
        }

        internal string FieldName
        {
            get { return _fieldName; }
            set 
            { 
                _fieldName = value;
                _resolveField = true;
            }
        }

        public SortDirection SortDirection
        {
            get { return _sortDirection; }
            set { _sortDirection = value; }
        }

        private void ResolveExpression()
        {
            if ( _resolveField )
            {
                if ( _hierarchy != null )
                {
                    // The lookup is by position, not by name. For example, with FieldName "Amount"
                    // and FieldOrder 2, the result is whatever the hierarchy's GetExpression
                    // returns for 2.
                    _expression = _hierarchy.GetExpression(_fieldOrder);
                }
                // With no hierarchy, any expression already held is kept and the flag is cleared.
                // A null result traces a warning and keeps the flag so the next read retries.
                if (_expression == null)
                {
                    Diagnostics.DiagContext.SemanticModeling.TraceWarning("Unable to resolve item: {0}.", _fieldName);
                    return;
                }
                _resolveField = false;
            }
        }

    }
}
