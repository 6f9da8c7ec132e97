/*
 * Binds a property accessor to one object so that an editor can read the value and set it from
 * text. Update converts the string to the property type, lets Verificator throw to reject it, and
 * checks strings against the input validation pattern. Only then does it call the setter, so a
 * failed step leaves the instance unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	internal class PropertyDescription: IPropertyDescription, IPropertyValuesFilter
	{
		private readonly PropertyAccessorProvider _accessorProvider;
		private readonly object _instance;

		public PropertyDescription(PropertyAccessorProvider accessorProvider, object instance)
		{
			if (accessorProvider == null)
			{
				throw new ArgumentNullException("accessorProvider");
			}
			if (instance == null)
			{
				throw new ArgumentNullException("instance");
			}
			_accessorProvider = accessorProvider;
			_instance = instance;
		}

		public object Instance
		{
			get { return _instance; }
		}

		public string Description { get; set; }

		public ICustomEditor CustomEditor { get; set; }

		public ICustomParser CustomParser { get; set; }

		public Type Type
		{
			get { return _accessorProvider.PropertyType; }
		}

		public string Name { get; set; }

		public Action<PropertyDescription, object> Verificator { get; set; }

		public bool Readonly { get; set; }

		public object Value
		{
			get { return _accessorProvider.Getter.DynamicInvoke(_instance); }
		}

		public Predicate<string> AvailableValuesFilter { get; set; }

		private static readonly Regex _restrictedSymbolsRegex = new Regex(InputOutputProcessor.StringValidationExpression);

		public void Update(string value)
		{
			// Enums parse by member name or numeric text; other types go through
			// Convert.ChangeType, so unparseable text throws before any check runs.
			var newValue = Type.IsEnum ? Enum.Parse(Type, value) : Convert.ChangeType(value, Type);

			// provide value to verificator to allow custom checks
			if (Verificator != null)
			{
				Verificator(this, newValue);
			}

			// prevent script injection
			if (Type == typeof(string) && !_restrictedSymbolsRegex.IsMatch((string)newValue))
			{
				throw new ValidationException(SR.PropertyEditorErrorSpecialCharacters);
			}

			// set value
			_accessorProvider.Setter.DynamicInvoke(_instance, newValue);
		}

		/// <summary>
		/// Without AvailableValuesFilter the values pass through unchanged; otherwise they are
		/// filtered lazily.
		/// </summary>
		public IEnumerable<string> Filter(IEnumerable<string> values)
		{
			if (AvailableValuesFilter != null)
			{
				return values.Where(s => AvailableValuesFilter(s));
			}
			return values;
		}
	}
}
