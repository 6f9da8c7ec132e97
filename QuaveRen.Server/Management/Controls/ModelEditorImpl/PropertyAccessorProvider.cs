/*
 * Defines the abstract accessor contract and a generic version that holds strongly typed
 * delegates. Consumers receive the accessors as plain Delegate values and must match their runtime
 * type.
 */
using System;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    internal class PropertyAccessorProvider<TInstance, TPropertyValue> : PropertyAccessorProvider
    {
        private readonly Func<TInstance, TPropertyValue> _getter;
        private readonly Action<TInstance, TPropertyValue> _setter;

        /// <summary>
        /// Neither delegate is null-checked here, so a null getter or setter is handed back
        /// unchanged.
        /// </summary>
        public PropertyAccessorProvider(Func<TInstance, TPropertyValue> getter, Action<TInstance, TPropertyValue> setter)
        {
            _getter = getter;
            _setter = setter;
        }

        /// <summary>
        /// The type comes from the generic argument, not from the delegate's actual return value.
        /// </summary>
        public override Type PropertyType => typeof(TPropertyValue);

        /// <summary>
        /// The stored delegate is a Func&lt;TInstance, TPropertyValue&gt;, not an object-based one,
        /// so callers cannot assume a single delegate signature.
        /// </summary>
        public override Delegate Getter => _getter;

        public override Delegate Setter => _setter;
    }

    internal abstract class PropertyAccessorProvider
    {
        public abstract Type PropertyType { get; }

        public abstract Delegate Getter { get; }

        public abstract Delegate Setter { get; }
    }
}
