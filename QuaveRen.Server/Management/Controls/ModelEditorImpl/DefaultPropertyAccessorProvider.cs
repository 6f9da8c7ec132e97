/*
 * Wraps a reflected property so that it fits the accessor-provider contract. It exposes the
 * property's declared type and untyped object-based getter and setter delegates, which call
 * through reflection each time they are invoked.
 */
using System;
using System.Reflection;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    internal class DefaultPropertyAccessorProvider : PropertyAccessorProvider
    {
        private readonly PropertyInfo _property;

        public DefaultPropertyAccessorProvider(PropertyInfo property)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));

            _property = property;
        }

        public override Type PropertyType => _property.PropertyType;

        /// <summary>
        /// Each read of this property builds a new delegate. The null index argument suits only
        /// non-indexed properties.
        /// </summary>
        public override Delegate Getter => new Func<object, object>(x => _property.GetValue(x, null));

        public override Delegate Setter => new Action<object, object>((x, y) => _property.SetValue(x, y, null));
    }
}
