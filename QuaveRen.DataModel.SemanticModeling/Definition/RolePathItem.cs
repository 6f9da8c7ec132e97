/*
 * One step of a role path: a role, held directly or by id, attached to either an attribute
 * reference or an expression that supplies the semantic model. Setting RoleId arms a lookup that
 * runs on the next read of Role; setting Role copies the role's id.
 */
using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class RolePathItem : SemanticModelItem
    {
        private AttributeReference _attributeReference;
        private Expression _expression;
        private Role _role;
        private Guid _roleId;
        private bool _resolveRole;

        public RolePathItem()
        {
        }

        public RolePathItem( Role role )
        {
            if ( role == null )
                throw new ArgumentNullException( "role" );
            _role = role;
            // The id is copied so RoleId matches the role from the start.
            _roleId = _role.Id;
        }

        public override SemanticModel SemanticModel
        {
            get
            {
                // The attribute reference takes precedence when both owners are set. With neither
                // set, no model is available and role lookups fail.
                if ( _attributeReference == null )
                {
                    if ( _expression == null )
                        return null;
                    return _expression.SemanticModel;
                }
                return _attributeReference.SemanticModel;
            }
            internal set
            {
                throw new NotSupportedException( );
            }
        }

        public AttributeReference AttributeReference
        {
            get { return _attributeReference; }
            internal set { _attributeReference = value; }
        }

        public Expression Expression
        {
            get { return _expression; }
            internal set { _expression = value; }
        }

        public Role Role
        {
            get
            {
                ResolveRole();
                return _role;
            }
            set
            {
                _role = value;
                // Assigning null leaves the previous RoleId in place.
                if ( _role != null )
                {
                    _roleId = _role.Id;
                }
            }
        }

        public Guid RoleId
        {
            get { return _roleId; }
            set
            {
                _roleId = value;
                _resolveRole = true;
            }
        }


        private void ResolveRole()
        {
            if ( _resolveRole )
            {
                SemanticModel semanticModel = SemanticModel;
                if ( semanticModel != null )
                {
                    _role = semanticModel.FindItem<Role>( _roleId );
                }
                // A miss traces a warning and leaves the flag set, so each later read of Role
                // retries. When there is no model, any role already held is kept.
                if ( _role == null )
                {
                    Diagnostics.DiagContext.SemanticModeling.TraceWarning( "Unable to resolve item: {0}.", _roleId );
                    return;
                }
                _resolveRole = false;
            }
        }

    }
}
