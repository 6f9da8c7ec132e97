/*
 * Binds one property of an object to getter and setter delegates and applies edits that arrive as
 * text. Update converts the text to the property type, runs the optional Verificator and rejects
 * strings that fail the shared string pattern. Only then does it call the setter, so any failure
 * leaves the property unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Management.Resources;
namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
  internal class PropertyDescription : IPropertyDescription, IPropertyValuesFilter
  {
    private static readonly Regex _restrictedSymbolsRegex = new Regex(InputOutputProcessor.StringValidationExpression);

    private readonly PropertyAccessorProvider _accessorProvider;
    private readonly object _instance;
   
    public PropertyDescription(PropertyAccessorProvider accessorProvider, object instance)
    {
      if (accessorProvider == null)
        throw new ArgumentNullException("accessorProvider");
      if (instance == null)
        throw new ArgumentNullException("instance");
      _accessorProvider = accessorProvider;
      _instance = instance;
    }

    public object Instance { get { return _instance;} }
    public string Description { get; set; }
    public ICustomEditor CustomEditor { get; set; }
    public ICustomParser CustomParser { get; set; }
    public Type Type { get { return _accessorProvider.PropertyType; }}
    public string Name { get; set; }
    public Action<PropertyDescription, object> Verificator { get; set; }
    public bool Readonly { get; set; }

    public object Value 
    { 
      get { return _accessorProvider.Getter.DynamicInvoke(_instance); } 
    }

    public Predicate<string> AvailableValuesFilter { get; set; }

    /// <summary>
    /// Enum values are parsed by name, case-sensitively. Other types go through Convert.ChangeType,
    /// so "abc" for an int property throws FormatException before any check runs.
    /// </summary>
    public void Update(string value)
    {
      object convertedValue = Type.IsEnum
                                ? Enum.Parse(Type, value)
                                : Convert.ChangeType(value, Type);
      if (Verificator != null)
        Verificator(this, convertedValue);

      if (Type == typeof(String) && !_restrictedSymbolsRegex.IsMatch((String)convertedValue))
        throw new ValidationException(SR.PropertyEditorErrorSpecialCharacters);

      _accessorProvider.Setter.DynamicInvoke(_instance, convertedValue);
    }

    /// <summary>
    /// Without a filter the input is returned as it is; otherwise the predicate runs lazily, during
    /// enumeration.
    /// </summary>
    public IEnumerable<string> Filter(IEnumerable<string> values)
    {
      if (AvailableValuesFilter != null)
        return values.Where(s => AvailableValuesFilter(s));
      return values;
    }
  }
}
