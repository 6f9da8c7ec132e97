/*
 * Root of a semantic model, holding entities and perspectives attached to it, custom properties,
 * XML namespaces and descriptive text. FindItem locates entities, fields and attribute variations
 * by id, either by scanning the entities or, while IsReadOnly is true, by reading a hashtable that
 * FillItems builds from the same items. The child items shown that resolve ids lazily call
 * FindItem, so switching to read-only turns their lookups into single hash reads.
 */
using System;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Serialization;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public sealed class SemanticModel : ICloneable<SemanticModel>, System.ICloneable
    {
        /// <summary>
        /// Maps item id to entity, field or variation. It is filled by FillItems when IsReadOnly
        /// becomes true and emptied when it becomes false.
        /// </summary>
        private readonly System.Collections.Hashtable _cache = new System.Collections.Hashtable();

        private DataSourceView _dataSourceView;
        private string _description;
        private string _version;
        private System.Globalization.CultureInfo _culture;
        private readonly CustomPropertyCollection _customProperties;
        private readonly XmlNamespaceCollection _xmlNamespaces;
        private readonly EntityCollection _entities;
        private readonly PerspectiveCollection _perspectives;
        private bool _isReadOnly;

        public SemanticModel()
        {
            Id = GuidGenerator.Instance.NewGuid( );
            _description = string.Empty;
            _version = string.Empty;
            _customProperties = new CustomPropertyCollection();
            _xmlNamespaces = new XmlNamespaceCollection();
            _entities = new EntityCollection( this );
            _perspectives = new PerspectiveCollection( this );
        }

        /// <summary>
        /// The three standard namespaces are added only by this constructor and the ones chained to
        /// it, not by the parameterless one.
        /// </summary>
        public SemanticModel( DataSourceView dataSourceView )
            : this( )
        {
            _dataSourceView = dataSourceView;
            _xmlNamespaces.Add( XmlNamespace.SemanticModelNamespace );
            _xmlNamespaces.Add( XmlNamespace.Xsi );
            _xmlNamespaces.Add( XmlNamespace.Xsd );
        }

        public SemanticModel( Guid id, DataSourceView dataSourceView )
            : this( dataSourceView )
        {
            Id = id;
        }

        public DataSourceView DataSourceView
        {
            get { return _dataSourceView; }
            set { _dataSourceView = value; }
        }

        public Guid Id
        {
            get; 
            internal set;
        }

        public string Description
        {
            get { return _description; }
            set
            {
                if ( value == null )
                {
                    value = string.Empty;
                }
                _description = value;
            }
        }

        public string Version
        {
            get { return _version; }
            set
            {
                if ( value == null )
                {
                    value = string.Empty;
                }
                _version = value;
            }
        }

        public System.Globalization.CultureInfo Culture
        {
            get { return _culture; }
            set { _culture = value; }
        }

        public CustomPropertyCollection CustomProperties
        {
            get { return _customProperties; }
        }

        public XmlNamespaceCollection XmlNamespaces
        {
            get { return _xmlNamespaces; }
        }

        public EntityCollection Entities
        {
            get { return _entities; }
        }

        public PerspectiveCollection Perspectives
        {
            get { return _perspectives; }
        }

        public bool IsReadOnly
        {
            get
            {
                return _isReadOnly;
            }
            set
            {
                _isReadOnly = value;
                // Setting true rebuilds the cache from the current entities each time. Items added
                // while the model is read-only are not found until IsReadOnly is set again.
                if ( value )
                {
                    FillItems( );
                }
                else
                {
                    _cache.Clear( );
                }
            }
        }

        /// <summary>
        /// The first item with a matching id decides the result. If that item is not a TItemType,
        /// the cast gives null and the search stops there. Within an entity, each field is checked
        /// before its variations.
        /// </summary>
        public TItemType FindItem<TItemType>( Guid id ) where TItemType : IdentifiableItem
        {
            if ( _isReadOnly )
                return _cache[id] as TItemType;
            foreach ( Entity entity in _entities )
            {
                if ( entity.Id.Equals( id ) )
                    return entity as TItemType;

                foreach ( Field field in entity.Fields )
                {
                    if ( field.Id.Equals( id ) )
                        return field as TItemType;
                    if ( field is Attribute )
                    {
                        VariationCollection variations = (field as Attribute).Variations;
                        Attribute variation = variations.FirstOrDefault( x => x.Id.Equals( id ) );
                        if ( variation != null )
                        {
                            return variation as TItemType;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Hashtable.Add throws ArgumentException on a repeated key. If two items share an id,
        /// setting IsReadOnly fails partway, and the cache holds only the items added up to that
        /// point.
        /// </summary>
        private void FillItems( )
        {
            _cache.Clear( );
            foreach ( Entity entity in _entities )
            {
                _cache.Add( entity.Id, entity );
                foreach ( Field field in entity.Fields )
                {
                    if ( field is Attribute )
                    {
                        foreach ( Attribute variation in (field as Attribute).Variations )
                        {
                            _cache.Add( variation.Id, variation );
                        }
                    }
                    _cache.Add( field.Id, field );
                }
            }
        }

        #region ICloneable<SemanticModel> Members

        public SemanticModel Clone()
        {
            var model = new SemanticModel(_dataSourceView) {_culture = _culture};
            model._customProperties.AddRange(_customProperties);
            model._description = _description;
            model._entities.AddRange(_entities);
            // The cache entries are copied but the read-only flag is not, so the copy's FindItem
            // scans entities until IsReadOnly is set on the copy.
            foreach (var key in _cache.Keys)
            {
                model._cache.Add(key, _cache[key]);
            }
            model._perspectives.AddRange(_perspectives);
            model._version = _version;
            // The copy already holds the three standard namespaces from its constructor, so only
            // other namespaces are added, and each appears once.
            foreach (var item in _xmlNamespaces.Where(item => !model._xmlNamespaces.Contains(item)))
            {
                model._xmlNamespaces.Add(item);
            }
            return model;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        #endregion

    }
}
