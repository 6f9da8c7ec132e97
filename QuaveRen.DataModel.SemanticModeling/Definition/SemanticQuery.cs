/*
 * A semantic query over a model. It owns hierarchies, measure groups, calculated attributes and
 * parameters, each collection created with this query as owner, and it starts with the three
 * standard XML namespaces. Items that hold names rather than objects resolve them through the Find
 * methods, which return the first exact, case-sensitive name match or null.
 */
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Serialization;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class SemanticQuery : ExtensibleItem
    {
        private SemanticModel _semanticModel;
        private bool _enableDrillthrough;
        private readonly XmlNamespaceCollection _xmlNamespaces;
        private readonly HierarchyCollection _hierarchies;
        private readonly MeasureGroupCollection _measureGroups;
        private readonly CalculatedAttributeCollection _calculatedAttributes;
        private readonly ParameterCollection _parameters;

        public SemanticQuery()
        {
            _xmlNamespaces = new XmlNamespaceCollection();
            _hierarchies = new HierarchyCollection( this );
            _measureGroups = new MeasureGroupCollection( this );
            _calculatedAttributes = new CalculatedAttributeCollection( this );
            _parameters = new ParameterCollection( this );
            _xmlNamespaces.Add( XmlNamespace.SemanticModelNamespace );
            _xmlNamespaces.Add( XmlNamespace.Xsi );
            _xmlNamespaces.Add( XmlNamespace.Xsd );
        }

        public override SemanticModel SemanticModel
        {
            get { return _semanticModel; }
            internal set { _semanticModel = value; }
        }

        /// <summary>
        /// Public counterpart of the internal SemanticModel setter. It only stores the reference
        /// and does not add the query anywhere in the model.
        /// </summary>
        public void SetSemanticModel( SemanticModel model )
        {
            _semanticModel = model;
        }

        public bool EnableDrillthrough
        {
            get
            {
                return _enableDrillthrough;
            }
            set
            {
                _enableDrillthrough = value;
            }
        }

        public XmlNamespaceCollection XmlNamespaces
        {
            get { return _xmlNamespaces; }
        }

        public HierarchyCollection Hierarchies
        {
            get { return _hierarchies; }
        }

        public MeasureGroupCollection MeasureGroups
        {
            get { return _measureGroups; }
        }

        public CalculatedAttributeCollection CalculatedAttributes
        {
            get { return _calculatedAttributes; }
        }

        public ParameterCollection Parameters
        {
            get { return _parameters; }
        }

        /// <summary>
        /// Scans in collection order, so with duplicate names the earliest entry wins.
        /// </summary>
        public Expression FindCalculatedAttribute( string attributeName )
        {
            foreach( Expression attribute in _calculatedAttributes )
            {
                if ( attribute.Name == attributeName )
                {
                    return attribute;
                }
            }
            return null;
        }

        /// <summary>
        /// First grouping of any hierarchy with exactly this name, or null; SubtotalSetGroupingItem
        /// resolves through this.
        /// </summary>
        public Grouping FindGrouping( string groupingName )
        {
            // Hierarchies are searched in order and the groupings within each in order, so a name
            // used in two hierarchies resolves to the first one.
            return _hierarchies.SelectMany( hierarchy => hierarchy.Groupings ).FirstOrDefault(
                grouping => grouping.Name == groupingName );
        }

        /// <summary>
        /// First measure of any measure group with exactly this name, or null;
        /// SubtotalSetMeasureItem resolves through this.
        /// </summary>
        public Expression FindMeasure( string measureName )
        {
            // Searches measure groups in order, then the measures within each group.
            return _measureGroups.SelectMany( measureGroup => measureGroup.Measures ).FirstOrDefault(
                measure => measure.Name == measureName );
        }

        public Parameter FindParameter( string parameterName )
        {
            // ParameterReferenceNode resolves names through this method. Parameter names are never
            // null, so a null argument gives null.
            return _parameters.FirstOrDefault(
                parameter => parameter.Name == parameterName );
        }
    }
}
