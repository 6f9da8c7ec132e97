using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents an entity.
    /// </summary>
	public class Entity : BindableItem
	{
		/// <summary>
		/// _collectionName starts as null rather than empty, because only the setter maps null to
		/// empty; the getter can therefore return null until CollectionName is assigned.
		/// </summary>
		private string _collectionName;
		private Inheritance _inheritance;
		private AttributeReference _defaultSecurityFilter;

		private readonly AttributeReferenceCollection _identifyingAttributes;
		private readonly AttributeReferenceCollection _defaultDetailAttributes;
		private readonly AttributeReferenceCollection _defaultAggregateAttributes;
		private readonly SortAttributeCollection _sortAttributes;
		private readonly AttributeReferenceCollection _securityFilters;
		private readonly EntityParameterCollection _parameters;
		private readonly FieldCollection _fields;
        private readonly List<Attribute> _attributes;
        private readonly List<Role> _roles;

        /// <summary>
        /// Initializes a new instance of <see cref="Entity"/>.
        /// </summary>
        public Entity()
            : this(String.Empty)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="Entity"/> with the specified name.
        /// </summary>
        /// <param name="name">The name of the entity.</param>
        public Entity(string name)
            : base(name)
        {
            // Every reference collection is given this entity as owner, so the references it holds
            // resolve against this entity.
            _identifyingAttributes = new AttributeReferenceCollection(this);
            _defaultDetailAttributes = new AttributeReferenceCollection(this);
            _defaultAggregateAttributes = new AttributeReferenceCollection(this);
            _sortAttributes = new SortAttributeCollection(this);
            _securityFilters = new AttributeReferenceCollection(this);
			// Unlike the other collections, parameters get no owner here, so this constructor
			// never sets EntityParameter.ParentEntity.
			_parameters = new EntityParameterCollection();
			// The two callbacks keep _attributes and _roles in step with Fields; a field added or
			// removed by any route through the collection updates them.
			_fields = new FieldCollection(this, OnFieldInserted, OnFieldRemoved);
            _attributes = new List<Attribute>();
            _roles = new List<Role>();
        }

        /// <summary>
        /// Initializes a new instance of <see cref="Entity"/> with a specified GUID and name.
        /// </summary>
        /// <param name="id">The <see cref="T:System.Guid"/> object that represents a 16-byte value.</param>
        /// <param name="name">The name of the entity.</param>
        public Entity(Guid id, string name) : this(name)
        {
            // Id is set after the chained constructor has built all collections, so nothing built
            // there sees the new Id.
            Id = id;
        }

#region Properties

		/// <summary>
		/// Gets the semantic model item that owns the entity.
		/// </summary>
		/// <value>
		/// A <see cref="SemanticModel"/> that represents the semantic model item that owns the entity.
		/// </value>
		public override SemanticModel SemanticModel { get; internal set; }

		/// <summary>
		/// Gets or sets the name of the entity in a collection.
		/// </summary>
		/// <value>
		/// A <see cref="String"/> that represents the name of the entity in a collection.
		/// </value>
		/// <remarks>
		/// Optionally, when the specified value is an empty string, entity names are treated as collection names.
		/// </remarks>
		public string CollectionName
		{
			get
			{
				return _collectionName;
			}

			set
			{
				// Null is stored as empty; an empty collection name means the entity name is used
				// instead, per the summary.
				if (value == null)
				{
					value = String.Empty;
				}

				_collectionName = value;
			}
		}

		/// <summary>
		/// Gets or sets a value that indicates how instance selection is performed for the entity.
		/// </summary>
		/// <value>
		/// An <see cref="InstanceSelectionType"/> value that specifies how instance selection is performed for the entity.
		/// </value>
		public InstanceSelectionType InstanceSelection { get; set; }

		/// <summary>
		/// Gets or sets a value that indicates whether the entity is a lookup entity.
		/// </summary>
		/// <value>
		/// <c>True</c> if the entity is a lookup entity; otherwise, <c>false</c>.
		/// </value>
		public bool IsLookup { get; set; }

		/// <summary>
		/// Gets or sets the entity inheritance mapping.
		/// </summary>
		/// <value>
		/// A <see cref="Inheritance"/> that represents the entity inheritance mapping.
		/// </value>
		public Inheritance Inheritance
		{
			get
			{
				return _inheritance;
			}

			set
			{
				// The inheritance is stored first and then pointed back at this entity, so
				// Inheritance.SemanticModel resolves through this entity. A replaced inheritance
				// keeps its old Entity link.
				_inheritance = value;

				if (_inheritance != null)
				{
					_inheritance.Entity = this;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value that indicates whether keys are disjoint in the entity inheritance hierarchy.
		/// </summary>
		/// <value>
		/// <c>True</c> if the disjoint inheritance hierarchy is a disjoint inheritance hierarchy; otherwise, <c>false</c>.
		/// </value>
		public bool DisjointInheritance { get; set; }

		/// <summary>
		/// Gets or sets the default filter to use when the entity has no filter specified in the security context.
		/// </summary>
		/// <value>
		/// An <see cref="AttributeReference"/> that represents the default filter to use when the entity has no filter specified in the security context.
		/// </value>
		public AttributeReference DefaultSecurityFilter
		{
			get
			{
				return _defaultSecurityFilter;
			}

			set
			{
				// The filter is given this entity as its owner. Assigning null clears the filter
				// but does not detach the previous reference.
				_defaultSecurityFilter = value;

				if (_defaultSecurityFilter != null)
				{
					_defaultSecurityFilter.Entity = this;
				}
			}
		}

		/// <summary>
		/// Gets the collection of fields exposed by the entity.
		/// </summary>
		public FieldCollection Fields
		{
			get { return _fields; }
		}
		/// <summary>
		/// Gets the collection of attributes that uniquely identify instances of the entity.
		/// </summary>
		public AttributeReferenceCollection IdentifyingAttributes
		{
			get { return _identifyingAttributes; }
		}

		/// <summary>
		/// Gets or sets the collection of attributes to include when full details about an instance is requested.
		/// </summary>
		public AttributeReferenceCollection DefaultDetailAttributes
		{
			get { return _defaultDetailAttributes; }
		}

		/// <summary>
		/// Gets or sets the collection of attributes to include when requesting aggregate values for instances.
		/// </summary>
		public AttributeReferenceCollection DefaultAggregateAttributes
		{
			get { return _defaultAggregateAttributes; }
		}

		/// <summary>
		/// Gets or sets the collection of sort definitions.
		/// </summary>
		/// <remarks>
		/// This property can be used to describe default sorting to use for an entity's instances.
		/// </remarks>
		public SortAttributeCollection SortAttributes
		{
			get { return _sortAttributes; }
		}

		/// <summary>
		/// Gets or sets the collection of attributes that are applied when filtering based on security.
		/// </summary>
		public AttributeReferenceCollection SecurityFilters
		{
			get { return _securityFilters; }
		}

		/// <summary>
		/// Gets the collection of parameters used to parameterize property expressions of the entity.
		/// </summary>
		public EntityParameterCollection Parameters
		{
			get { return _parameters; }
		}

        /// <summary>
        /// Gets the collection of attributes of the entity.
        /// </summary>
        public AttributeCollection Attributes
        {
            // Each call wraps the private list in a new collection object, so callers cannot keep
            // one instance and expect it to be the same object on the next call.
            get { return new AttributeCollection(_attributes); }
        }

        /// <summary>
        /// Gets the collection of roles of the entity.
        /// </summary>
        public RoleCollection Roles
        {
            // Built fresh on each call over the private list, the same way as Attributes.
            get { return new RoleCollection(_roles); }
        }

#endregion

        /// <summary>
        /// Collects attributes when an item is inserted to the entity's fields collection.
        /// </summary>
        /// <param name="field">An inserted item.</param>
        private void OnFieldInserted(Field field)
        {
            // A field is placed by its runtime type; a field that is neither Attribute nor Role
            // stays only in Fields.
            if (field is Attribute)
            {
                // Duplicates are not checked, so adding the same attribute twice lists it twice
                // here.
                _attributes.Add(((Attribute)field));
            }
            else if (field is Role)
            {
                _roles.Add((Role)field);
            }
        }

        /// <summary>
        /// Removes collected attributes when an item was removed from the entity's fields collection.
        /// </summary>
        /// <param name="field">An item which was removed.</param>
        private void OnFieldRemoved(Field field)
        {
            if (field is Attribute)
            {
                // List.Remove drops only the first match, so a duplicate added twice needs two
                // removals.
                _attributes.Remove(((Attribute)field));
            }
            else if (field is Role)
            {
                _roles.Remove((Role)field);
            }
        }
    }
}
