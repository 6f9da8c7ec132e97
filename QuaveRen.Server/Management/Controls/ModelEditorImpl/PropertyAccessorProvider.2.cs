/*
 * Wraps strongly typed getter and setter delegates behind the untyped base, exposing them as
 * Delegate together with the value type, so callers such as PropertyDescription invoke them
 * through DynamicInvoke.
 */
using System;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	internal class PropertyAccessorProvider<TInstance, TPropertyValue>: PropertyAccessorProvider
	{
		private readonly Func<TInstance, TPropertyValue> _getter;
		private readonly Action<TInstance, TPropertyValue> _setter;

		public PropertyAccessorProvider(Func<TInstance, TPropertyValue> getter, Action<TInstance, TPropertyValue> setter)
		{
			_getter = getter;
			_setter = setter;
		}

		public override Type PropertyType
		{
			get { return typeof(TPropertyValue); }
		}

		public override Delegate Getter
		{
			get { return _getter; }
		}

		public override Delegate Setter
		{
			get { return _setter; }
		}
	}
}
