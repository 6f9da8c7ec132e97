/*
 * Turns properties marked with ClientPropertyAttribute on a server control into client script
 * calls. Serialize reflects over the control's public properties and picks a converter for each
 * property type, from the shared table or from caller-supplied overrides. It skips values equal to
 * their DefaultValueAttribute and registers one line of the form instance.method(value); with the
 * page's ClientScriptManager. The two attribute classes supply the script method name, and a
 * client namespace and object name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.UI;

namespace QuaveRen.Server.Management.Controls
{
	static class ClientPropertiesSerializer
	{
		/// <summary>
		/// Built on the first read of Converters and reused for the life of the process; its keys
		/// are the normalised property types that Serialize looks up.
		/// </summary>
		private static Dictionary<Type, Func<object, string>> _converters;
		private static Dictionary<Type, Func<object, string>> Converters
		{
			get
			{
				Func<object,string> simple = x => Convert.ToString(x, CultureInfo.InvariantCulture);
				// Strings become single-quoted escaped literals, and numbers use the invariant
				// culture so 1.5 stays 1.5 and not 1,5. Enums become their integer value. Control
				// references become the bare instance name, so the script points at the client
				// object and not a string.
				return _converters ?? (_converters = new Dictionary<Type, Func<object, string>>
					{
						{ typeof(string), x => "'" + ((string)x).JsEscape() + "'" },
						{ typeof(sbyte), simple },
						{ typeof(byte), simple },
						{ typeof(short), simple },
						{ typeof(ushort), simple },
						{ typeof(int), simple },
						{ typeof(uint), simple },
						{ typeof(long), simple },
						{ typeof(ulong), simple },
						{ typeof(float), simple },
						{ typeof(double), simple },
						{ typeof(decimal), simple },
						{ typeof(Enum), x => ((int)x).ToString() },
						{ typeof(ClientControl), x => ((ClientControl)x).InstanceName },
						{ typeof(IStatusListener), x => ((ClientControl)x).InstanceName }
					});
			}
		}

		public static void Serialize(ClientScriptManager scriptManager, ClientControl control,
			IDictionary<Type, Func<object, string>> customSerializers)
		{
			if (scriptManager == null)
				throw new ArgumentNullException("scriptManager");
			if (control == null)
				throw new ArgumentNullException("control");

			var controlType = control.GetType();
			foreach (var propInfo in controlType.GetProperties())
			{
				var aClientProperty = propInfo.GetCustomAttributes(typeof(ClientPropertyAttribute), true).OfType<ClientPropertyAttribute>().FirstOrDefault();
				if (aClientProperty != null)
				{
					string methodName = aClientProperty.Name;
					var propertyType = propInfo.PropertyType;
					// Every ClientControl subclass and every enum is folded to one key here,
					// because the table holds only ClientControl and System.Enum, not each derived
					// type.
					if (typeof(ClientControl).IsAssignableFrom(propertyType))
						propertyType = typeof(ClientControl);
					else if (propertyType.IsEnum)
						propertyType = propertyType.BaseType;

					Func<object, string> scriptValue = null;
					if (Converters.ContainsKey(propertyType))
						scriptValue = Converters[propertyType];
					// Checked after the built-in table, so a caller-supplied serializer for the
					// same type replaces the built-in one.
					if (customSerializers != null && customSerializers.ContainsKey(propertyType))
						scriptValue = customSerializers[propertyType];
					if (scriptValue == null)
						throw new NotSupportedException();

					var value = propInfo.GetValue(control, null);
					var defaultValueAttribute = propInfo.GetCustomAttributes(typeof(DefaultValueAttribute), false).OfType<DefaultValueAttribute>().FirstOrDefault();
					// Example: a property with DefaultValue(0) and a current value of 0 emits
					// nothing; a value of 5 on control grid1 with client name setWidth emits
					// grid1.setWidth(5);.
					if (defaultValueAttribute == null || Comparer.Default.Compare(value, defaultValueAttribute.Value) != 0)
					{
						var code = string.Format("{0}.{1}({2});",
							control.InstanceName,
							methodName,
							value == null ? "null" : scriptValue(value));
						// The key joins the instance name and the method name, so each property of
						// each control instance is registered at most once per page.
						scriptManager.RegisterClientScriptBlock(controlType, control.InstanceName + methodName,
							code, true);
					}
				}
			}
		}

		public static void Serialize(ClientScriptManager scriptManager, ClientControl control)
		{
			Serialize(scriptManager, control, null);
		}
	}

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ClientPropertyAttribute : Attribute
	{
		private readonly string _name;

		public ClientPropertyAttribute(string name)
		{
			_name = name;
		}

		public string Name
		{
			get { return _name; }
		}
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum)]
	public sealed class ClientStaticObjectAttribute : Attribute
	{
		private readonly string _name;
		private readonly string _ns;

		public ClientStaticObjectAttribute(string ns, string name)
		{
			_name = name;
			_ns = ns;
		}

		public string Name
		{
			get { return _name; }
		}

		public string Namespace
		{
			get { return _ns; }
		}
	}
}
