/*
 * A field that links to another entity through a related role, held either directly or by id. When
 * no name is stored, Name falls back to a default taken from the related entity. A name equal to
 * that default is stored as empty, so the name keeps following the related entity. Setting
 * RelatedRoleId arms a lookup that runs on the next read of RelatedRole.
 */
using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	public class Role : Field
	{
		private Linguistics _linguistics;
		private Cardinality _cardinality;
		private RoleContextualName _contextualName;
		private bool _expandInline;
		private bool _promoteLookup;
		private bool _preferred;
		private Recursion _recursion;
		private Role _relatedRole;
		private Guid _relatedRoleId;
		private bool _resolveRelatedRole;
		private readonly HiddenFieldCollection _hiddenFields;

        public Role()
		{
			_hiddenFields = new HiddenFieldCollection( this );
		}

		public Role( string name )
			: base( name )
		{
			_hiddenFields = new HiddenFieldCollection( this );
		}

		public Role( Guid id )
			: this()
		{
			Id = id;

		}

		/// <summary>
		/// Uses the related entity's collection name for any cardinality other than One or
		/// OptionalOne, and its plain name otherwise. For example, cardinality Many with collection
		/// name "Orders" gives "Orders". Gives an empty string when there is no related role or
		/// entity.
		/// </summary>
		private String DefaultName
		{
			get
			{
                if (RelatedEntity != null)
                {
                    if (Cardinality != Cardinality.One && Cardinality != Cardinality.OptionalOne)
                    {
                        return RelatedEntity.CollectionName;
                    }
                    return RelatedEntity.Name;
                }
                return string.Empty;
			}
		}
		public override string Name
		{
			get
			{
				if ( string.IsNullOrEmpty( base.Name ) )
				{
					return DefaultName;
				}
				return base.Name;
			}
			set
			{
				// Storing empty in place of the default means later reads recompute the default,
				// so the name follows changes to the related entity.
				base.Name = IsDefaultName( value ) ? string.Empty : value;
			}
		}

		internal bool IsDefaultName( string name )
		{
			return ( DefaultName == name );
		}

		public Linguistics Linguistics
		{
			get { return _linguistics; }
			set { _linguistics = value; }
		}

		public Cardinality Cardinality
		{
			get { return _cardinality; }
			set { _cardinality = value; }
		}

		public RoleContextualName ContextualName
		{
			get { return _contextualName; }
			set { _contextualName = value; }
		}

		public bool ExpandInline
		{
			get { return _expandInline; }
			set { _expandInline = value; }
		}

		public bool PromoteLookup
		{
			get { return _promoteLookup; }
			set { _promoteLookup = value; }
		}

		public bool Preferred
		{
			get { return _preferred; }
			set { _preferred = value; }
		}

		public Recursion Recursion
		{
			get { return _recursion; }
			set { _recursion = value; }
		}

		public Role RelatedRole
		{
		  get
		  {
			ResolveRelatedRole();
			return _relatedRole;
		  }
		  set
		  {
			_relatedRole = value;
			if ( _relatedRole != null )
			{
				_relatedRoleId = _relatedRole.Id;
				// At this point Name is compared with the default computed from the new related
				// role, so an explicit name that equals the new default is stored as empty.
				if ( IsDefaultName( Name ) )
					Name = string.Empty;
			}
		  }
		}

	    internal Guid RelatedRoleId
		{
			get { return _relatedRoleId; }
			set
			{
				_relatedRoleId = value;
				_resolveRelatedRole = true;
			}
		}

        public Entity RelatedEntity
        {
            get
            {
                var role = RelatedRole;
                return role == null ? null : role.Entity;
            }
        }

		public HiddenFieldCollection HiddenFields
		{
			get { return _hiddenFields; }
		}

		private void ResolveRelatedRole()
		{
			if ( _resolveRelatedRole )
			{
				SemanticModel semanticModel = SemanticModel;
				if ( semanticModel != null )
					_relatedRole = semanticModel.FindItem<Role>( _relatedRoleId );
                // A failed lookup traces a warning and keeps the flag set, so later reads retry.
                // When there is no model, any role already held is kept.
                if (_relatedRole == null)
                {
                    Diagnostics.DiagContext.SemanticModeling.TraceWarning("Unable to resolve item: {0}.", _relatedRoleId);
                    return;
                }
				_resolveRelatedRole = false;
			}
		}
	}
}
