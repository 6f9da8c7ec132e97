/*
 * Exposes one model-editor property through caller-supplied delegates. Value calls the getter
 * afresh on every read, so it always reflects current state. Update hands the raw edited text to
 * the setter. Leaving the setter out makes the property read-only, and Update then does nothing.
 */
using System;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    internal class CallbackablePropertyDescription : IPropertyDescription
    {
        private readonly string _name;

        private readonly Type _type;

        private readonly Func<object> _valueGetter;

        private readonly Action<string> _valueSetter;

        /// <summary>
        /// Initializes a new instance of the <see cref="CallbackablePropertyDescription"/> class.
        /// </summary>
        /// <param name="name"> Name of the property.</param>
        /// <param name="type"> Property type.</param>
        /// <param name="valueGetter"> Common getter for the property.</param>
        /// <param name="valueSetter"> Common setter for the property.</param>
        public CallbackablePropertyDescription(string name, Type type, Func<object> valueGetter, Action<string> valueSetter)
        {
            // Name, type and getter are required, and an empty name is rejected as well as null.
            // The setter may be null, which is how a read-only property is created.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            if (valueGetter == null)
                throw new ArgumentNullException(nameof(valueGetter));
            _name = name;
            _type = type;
            _valueGetter = valueGetter;
            _valueSetter = valueSetter;
        }

        #region IPropertyDescription

        public string Description { get; set; }
        public ICustomEditor CustomEditor { get; set; }
        public ICustomParser CustomParser { get; set; }

        public Type Type
        {
            get { return _type; }
        }

        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// This is derived only from whether a setter was supplied. No separate flag is kept.
        /// </summary>
        public bool Readonly
        {
            get { return _valueSetter == null; }
        }

        public object Value
        {
            get { return _valueGetter(); }
        }

        /// <summary>
        /// The string is forwarded unchanged. CustomParser is not consulted here, so any conversion
        /// to Type is left to the setter.
        /// </summary>
        public void Update(string value)
        {
            _valueSetter?.Invoke(value);
        }

        #endregion
    }
}
