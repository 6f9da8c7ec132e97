/*
 * Holds an attribute reference and a base entity id, and on the first read of Reference after
 * either one changes, sets the reference's Entity to the entity with that id from the semantic
 * model. The model is reached through the owning valid-values object.
 */
using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	public class LookupReference
	{
		private AttributeReference _attributeReference;
		private System.Guid _baseEntityId;
		private bool _resolveEntity;

		public AttributeReference Reference
		{
		  get
		  {
              // The flag is cleared even when the lookup gives null, so a failed lookup is not
              // retried until Reference or BaseEntityId is set again.
              if ( _resolveEntity && _attributeReference != null )
              {
                  _attributeReference.Entity = ResolveBaseEntity();
                  _resolveEntity = false;
              }
			return _attributeReference;
		  }
		  set
		  {
			_attributeReference = value;
              _resolveEntity = true;
		  }
		}

		public System.Guid BaseEntityId
		{
			get { return _baseEntityId; }
			set
			{
				_baseEntityId = value;
                _resolveEntity = true;
			}
		}

		public SemanticModel SemanticModel
		{
			get
			{
				if ( ParentValidValues == null )
					return null;
				return ParentValidValues.SemanticModel;
			}
			internal set
			{
				throw new NotSupportedException();
			}
		}

		internal ValidValues ParentValidValues
		{
			get;
			set;
		}

		private Entity ResolveBaseEntity()
		{
		    if ( SemanticModel != null )
		    {
		        return SemanticModel.FindItem<Entity>( _baseEntityId );
		    }
            return null;
		}
	}
}
