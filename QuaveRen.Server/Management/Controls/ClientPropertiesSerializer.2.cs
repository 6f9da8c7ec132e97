/*
 * Turns each property of a client control marked with ClientPropertyAttribute into a registered
 * script statement that calls a method of that name on the control's client instance. A converter
 * chosen by the property's type writes the value as script text, and a caller-supplied serializer
 * wins over the built-in one. Properties equal to their DefaultValueAttribute are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.Management.Controls
{
	internal static class ClientPropertiesSerializer
	{
		/// <summary>
		/// Built on the first read of Converters and reused after that.
		/// </summary>
		private static Dictionary<Type, Func<object, string>> _converters;
		private static Dictionary<Type, Func<object, string>> Converters
		{
			get
			{
				Func<object, string> simpleConverter = x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture);
				if (_converters == null)
				{
					_converters = new Dictionary<Type, Func<object, string>>
					{
						{typeof(string), x => "'" + ((string)x).JsEscape() + "'"},
						{typeof(sbyte), simpleConverter},
						{typeof(byte), simpleConverter},
						{typeof(short), simpleConverter},
						{typeof(ushort), simpleConverter},
						{typeof(int), simpleConverter},
						{typeof(uint), simpleConverter},
						{typeof(long), simpleConverter},
						{typeof(ulong), simpleConverter},
						{typeof(float), simpleConverter},
						{typeof(double), simpleConverter},
						{typeof(decimal), simpleConverter},
						{typeof(Enum), x => ((int)x).ToString()},
						{typeof(ClientControl), x => ((ClientControl)x).InstanceName},
						{typeof(IStatusListener), x => ((ClientControl)x).InstanceName}
					};
				}
				return _converters;
			}
		}

		public static void Serialize(System.Web.UI.ClientScriptManager scriptManager, ClientControl control, IDictionary<Type, Func<object, string>> customSerializers)
		{
			if (scriptManager == null)
			{
				throw new ArgumentNullException("scriptManager");
			}
			if (control == null)
			{
				throw new ArgumentNullException("control");
			}

			var controlType = control.GetType();
			foreach (var p in controlType.GetProperties())
			{
				var attr = p.GetCustomAttributes(typeof(ClientPropertyAttribute), true).OfType<ClientPropertyAttribute>().FirstOrDefault();
				if (attr == null) continue;

				var name = attr.Name;
				var propertyType = p.PropertyType;
				if (typeof(ClientControl).IsAssignableFrom(propertyType))
				{
					// make control reference field nullable
					propertyType = typeof(ClientControl);
				}
				else if (propertyType.IsEnum)
				{
					// Enum types map to System.Enum, so one converter serves every enum and writes
					// the value cast to int.
					propertyType = propertyType.BaseType;
				}

				Func<object, string> converter = null;
				if (Converters.ContainsKey(propertyType))
				{
					converter = Converters[propertyType];
				}
				// This is checked after the built-in table, so a custom serializer for the same
				// type replaces the built-in one.
				if (customSerializers != null && customSerializers.ContainsKey(propertyType))
				{
					converter = customSerializers[propertyType];
				}
				if (converter == null)
				{
					// A marked property whose type has no converter aborts the whole call, leaving
					// the later properties unregistered.
					throw new NotSupportedException();
				}

				var val = p.GetValue(control, null);
				var defAttr = p.GetCustomAttributes(typeof(System.ComponentModel.DefaultValueAttribute), false).OfType<System.ComponentModel.DefaultValueAttribute>().FirstOrDefault();
				// A property left at its declared default registers nothing, so the client keeps
				// its own default.
				if (defAttr != null && System.Collections.Comparer.Default.Compare(val, defAttr.Value) == 0)
				{
					continue;	// skip parameter if it is set to default value
				}
				// For example, an int 5 on instance "ed1" with name "setWidth" gives
				// "ed1.setWidth(5);". A null value is written as null without calling the
				// converter.
				var propSetStatement = String.Format("{0}.{1}({2});", control.InstanceName, name, val == null ? "null" : converter(val));
				// The key joins instance name and property name, so a second registration of the
				// same property for this control type adds nothing.
				scriptManager.RegisterClientScriptBlock(controlType, control.InstanceName + name, propSetStatement, true);
			}
		}

		public static void Serialize(System.Web.UI.ClientScriptManager scriptManager, ClientControl control)
		{
			Serialize(scriptManager, control, null);
		}
	}
}
