using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents a set of valid values of the entity parameter.
    /// </summary>
    public class ValidValues
    {
        /// <summary>
        /// At most one of the lookup reference and the value list is non-null at a time.
        /// </summary>
        private LookupReference _lookupReference;
        private ParameterValueCollection _values;

        #region Properties

        /// <summary>
        /// Gets or sets a <see cref="LookupReference"/> to a lookup query that contains the valid values.
        /// </summary>
        public LookupReference LookupReference
        {
            get { return _lookupReference; }
            // To switch from a value list to a lookup reference, set Values to null first;
            // assigning null here is always allowed.
            set
            {
                if (_values != null && value != null)
                    throw new InvalidOperationException("ValidValues should have exclusive state.");
                _lookupReference = value;
            }
        }

        /// <summary>
        /// Gets or sets <see cref="ParameterValueCollection"/> that contains the valid values.
        /// </summary>
        public ParameterValueCollection Values
        {
            get { return _values; }
            // Throws when a lookup reference is set; clear it first to switch.
            set
            {
                if (_lookupReference != null && value != null)
                    throw new InvalidOperationException("ValidValues should have exclusive state.");
                _values = value;
            }
        }

        /// <summary>
        /// Gets the parent <see cref="SemanticModel"/>.
        /// </summary>
        public SemanticModel SemanticModel
        {
            // Null unless the object belongs to an entity parameter; the setter always throws.
            get
            {
                return ParentParameter == null ? null : ParentParameter.SemanticModel;
            }
            internal set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Gets or sets the parent entity parameter. Is not null if this ValidValues belongs to <see cref="EntityParameter"/>.
        /// </summary>
        internal EntityParameter ParentParameter { get; set; }
        #endregion
    }
}
