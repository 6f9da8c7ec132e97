/*
 * An expression node that refers to a query parameter, either as an object or by name. Setting
 * ParameterName arms a lookup through the query's FindParameter, which runs on the next read of
 * Parameter. Clone copies the parameter, name, pending flag and Expression as they stand.
 */
namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class ParameterReferenceNode : ExpressionNode
    {
        private Parameter _parameter;
        private string _parameterName;
        private bool _resolveParameter;

        public ParameterReferenceNode()
        {
        }

        public ParameterReferenceNode( Parameter parameter )
        {
            if ( parameter == null )
            {
                throw new System.ArgumentNullException( "parameter" );
            }
            _parameter = parameter;
            _parameterName = parameter.Name;
        }

        public Parameter Parameter
        {
            get
            {
                ResolveParameter();
                return _parameter;
            }
            // Assigning a parameter copies its name and drops any pending lookup.
            set
            {
                _parameter = value;
                _resolveParameter = false;
                if ( _parameter != null )
                {
                    _parameterName = _parameter.Name;
                }
            }
        }

        public string ParameterName
        {
            get { return _parameterName; }
            set
            {
                _parameterName = value;
                _resolveParameter = true;
            }
        }

        public override object Clone()
        {
            // Because the pending flag is copied, a clone that is still waiting resolves the name
            // itself against whatever query it reaches.
            return new ParameterReferenceNode { _parameter = _parameter, _parameterName=_parameterName, _resolveParameter=_resolveParameter, Expression = Expression };
        }

        private void ResolveParameter()
        {
            if ( _resolveParameter )
            {
                SemanticQuery semanticQuery = SemanticQuery;
                if ( semanticQuery != null )
                {
                    _parameter = SemanticQuery.FindParameter( _parameterName );
                }
                else
                {
                    // When no query is reachable, the lookup stays pending without a warning and
                    // any parameter already held is kept.
                    return;
                }
                // If no parameter has that name, a warning is traced and the flag is kept, so the
                // next read tries again.
                if ( _parameter == null )
                {
                    Diagnostics.DiagContext.SemanticModeling.TraceWarning( "Unable to resolve item: {0}.", _parameterName );
                    return;
                }
                _resolveParameter = false;
            }
        }

    }
}
