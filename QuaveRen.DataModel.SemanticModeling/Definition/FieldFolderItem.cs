using System;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Defines a field folder item of a role.
    /// </summary>
    public class FieldFolderItem : SemanticModelItem
    {
        private Role _role;
        private Field _field;
        private Guid _fieldId;
        private bool _resolveField;

        #region Properties

        /// <summary>
        /// Gets the semantic model item that owns the field folder item.
        /// </summary>
        /// <value>
        /// A <see cref="SemanticModel"/> that represents the semantic model item that owns the field folder item.
        /// </value>
        public override SemanticModel SemanticModel
        {
            get 
            {
                // The model is reached only through the parent role; without one it is null.
                if (_role == null)
                {
                    return null;
                }
                return _role.SemanticModel;
            }

            internal set
            {
                // The model always comes from Role, so it cannot be set and the setter throws.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets a parent role for the field folder item.
        /// </summary>
        public Role Role
        {
            get { return _role; }
            // Only HiddenFieldCollection sets this, as items are added, removed or replaced.
            internal set { _role = value; }
        }

        /// <summary>
        /// Gets or sets field of the instance.
        /// </summary>
        public Field Field
        {
            get
            {
                ResolveField();
                return _field;
            }

            set
            {
                _field = value;
                // Setting null keeps the previous id and any pending resolve.
                if (_field != null)
                {
                    _fieldId = _field.Id;
                }
            }
        }

        /// <summary>
        /// Gets of sets field identifier of the instance.
        /// </summary>
        public Guid FieldId
        {
            get { return _fieldId; }
            // Assigning the id defers the lookup of the field to the next read of Field.
            set
            {
                _fieldId = value; 
                _resolveField = true;
            }
        }

        #endregion

        // Helpers

        private void ResolveField()
        {
            if (_resolveField)
            {
                SemanticModel semanticModel = SemanticModel;
                if (semanticModel != null)
                {
                    // A lookup that returns null replaces any field that was set directly.
                    _field = SemanticModel.FindItem<Field>(_fieldId);
                }

                if (_field == null)
                {
                    DiagContext.SemanticModeling.TraceWarning("Unable to resolve item: {0}.", _fieldId);
                    return;
                }

                // The flag is cleared only after the field is found, so a failed lookup is retried
                // on each read.
                _resolveField = false;
            }
        }
    }
}
