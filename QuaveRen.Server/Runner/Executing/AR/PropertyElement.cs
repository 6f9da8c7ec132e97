/*
 * Holds an immutable property name, value and type string. Each one is stored exactly as given,
 * including null, and ExportExtension keeps these as its settings.
 */
using System;

namespace QuaveRen.Server.Runner.Executing.AR
{
	internal class PropertyElement
	{
		private readonly string _property;
		private readonly string _value;
		private readonly string _type;

		public PropertyElement(string property, string value, string type)
		{
			_property = property;
			_value = value;
			_type = type;
		}

		public string Property
		{
			get { return _property; }
		}

		public string Value
		{
			get { return _value; }
		}

		public string Type
		{
			get { return _type; }
		}
	}
}
