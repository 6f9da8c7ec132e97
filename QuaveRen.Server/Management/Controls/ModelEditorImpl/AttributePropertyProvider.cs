/*
 * Describes the editable properties of a semantic model attribute for the model editor, mapping
 * each property key to a Descriptor with its label, help text, read-only flag and optional checks.
 * The constructor builds the table once per attribute. It adds the "SupportsBlank" entry only for
 * string attributes, and it fixes the format's read-only state from the attribute's variation
 * settings at that moment. Name edits are checked against a naming pattern and against the other
 * fields of the owning entity. Format edits are tested by formatting a sample value, and a new
 * format is copied onto numeric variations that still carried the old one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Generation;
using SemanticModelTools = QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools;
using QuaveRen.DataModel.SemanticModeling.Definition;
using System.Text.RegularExpressions;
using QuaveRen.Server.Management.Resources;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;
namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
  internal sealed class AttributePropertyProvider : PropertyProvider<Attribute>
  {
    /// <summary>
    /// Fixed sample date used only as the value that VerifyFormat tries to format with a DateTime
    /// format string; the formatted text is thrown away.
    /// </summary>
    private static readonly DateTime DateTimeVal = new DateTime(1241, 4, 15, 16, 23, 31, 432);
    /// <summary>
    /// Table from property key to descriptor, built once in the constructor and returned by
    /// Descriptions.
    /// </summary>
    private readonly Dictionary<String, Descriptor> _descriptions;


    protected override Dictionary<string, Descriptor> Descriptions
    {
      get { return _descriptions; }
    }

    public AttributePropertyProvider(Attribute attribute) : base(attribute)
    {
      // Entries without Readonly stay editable, while Id, Binding and DataType are fixed. Format's
      // read-only state is computed here only once, so a later change to the attribute's variation
      // settings shows up only in a newly created provider.
      _descriptions = new Dictionary<string, Descriptor>
                      {
                        {
                          "Id", new Descriptor
                                {
                                  Name = SR.AttributePropertyIdLabel,
                                  Description = SR.AttributePropertyIdDescription,
                                  Readonly = true
                                }
                          },
                        {
                          "Name", new Descriptor
                                  {
                                    Name = SR.AttributePropertyNameLabel,
                                    Description = SR.AttributePropertyNameDescription,
                                    Verificator = VerifyName,
                                  }
                          },
                        {
                          "Binding", new Descriptor
                                 {
                                   Name = SR.AttributePropertyBindingLabel,
                                   Description = SR.AttributePropertyBindingDescription,
                                   Readonly = true
                                 }
                          },
                        {
                          "DataType", new Descriptor
                                      {
                                        Name = SR.AttributePropertyDataTypeLabel,
                                        Description = SR.AttributePropertyDataTypeDescription,
                                        Readonly = true,
                                      }
                          },
                        {
                          "Description", new Descriptor
                                         {
                                           Name = SR.AttributePropertyDescriptionLabel,
                                           Description = SR.AttributePropertyDescriptionDescription
                                         }
                          },
                        {
                          "DiscourageGrouping", new Descriptor
                                                {
                                                  Name = SR.AttributePropertyDiscourageGroupingLabel,
                                                  Description = SR.AttributePropertyDiscourageGroupingDescription,
                                                }
                          },
                        {
                          "Format", new Descriptor
                                    {
                                      Name = SR.AttributePropertyFormatLabel,
                                      Description = SR.AttributePropertyFormatDescription,
                                      Verificator = VerifyFormat,
                                      Readonly = IsFormatReadonly(attribute),
                                      AccessorProvider = new PropertyAccessorProvider<Attribute, string>(GetFormat, SetFormat),
                                      CustomEditor = new AttributeFormatProvider("Format", CultureInfo.CurrentCulture),
                                      CustomParser = new AttributeFormatParser(),
                                    }
                          },
                        {
                          "Hidden", new Descriptor
                                    {
                                      Name = SR.AttributePropertyHiddenLabel,
                                      Description = SR.AttributePropertyHiddenDescription,
                                    }
                          },
                        {
                          "IsAggregate", new Descriptor
                                         {
                                           Name = SR.AttributePropertyIsAggregateLabel,
                                           Description = SR.AttributePropertyIsAggregateDescription,
                                         }
                          },
                        {
                          "Nullable", new Descriptor
                                      {
                                        Name = SR.AttributePropertyNullableLabel,
                                        Description = SR.AttributePropertyNullableDescription,
                                      }
                          },
                        {
                          "ValueSelection", new Descriptor
                                            {
                                              Name = SR.AttributePropertyValueSelectionLabel,
                                              Description = SR.AttributePropertyValueSelectionDescription,
                                            }
                          },
                        {
                          "SupportsNull", new Descriptor
                                          {
                                            Name = SR.AttributePropertySupportsNullLabel,
                                            Description = SR.AttributePropertySupportsNullDescription,
                                          }
                          },
                      };
      // Blank support concerns only string attributes, so other data types never get a
      // SupportsBlank entry.
      if (attribute.DataType == DataType.String)
      {
        _descriptions.Add("SupportsBlank", new Descriptor
                                           {
                                             Name = SR.AttributePropertySupportsBlankLabel,
                                             Description = SR.AttributePropertySupportsBlankDescription,
                                           });
      }
    }


    #region Helpers

    private static string GetFormat(Attribute attribute)
    {
      return attribute.Format;
    }

    /// <summary>
    /// Stores the new format and then, for Float, Decimal and Integer attributes only, copies it to
    /// each variation whose format is empty or still equals the previous one. Example: the format
    /// changes from "N2" to "N0"; a variation holding "N2" or no format becomes "N0", while one
    /// holding "P1" keeps it.
    /// </summary>
    private static void SetFormat(Attribute attribute, string value)
    {
      // Read before the assignment so that variations still tracking the old format can be
      // recognised below.
      var oldValue = attribute.Format;
      attribute.Format = value;
      var date = false;
      // For any other data type, including DateTime, the method returns after setting the
      // attribute's own format and leaves variations alone.
      switch (attribute.DataType)
      {
        case DataType.Float:
        case DataType.Decimal:
        case DataType.Integer:
          date = true;
          break;
      }
      if (!date)
        return;
      if (attribute.Variations != null && attribute.Variations.Count > 0)
      {
        foreach (var variation in attribute.Variations.Where(x=>String.IsNullOrEmpty(x.Format)||x.Format == oldValue))
          variation.Format = value;
      }
    }

    /// <summary>
    /// Returns true only for a variation attribute whose DateTimeVariationType custom property
    /// names Epoch, Era, Week or TimePeriod. A base attribute, a missing or empty property, a
    /// non-string value and any other variation type all leave the format editable.
    /// </summary>
    private static bool IsFormatReadonly(Attribute attribute)
    {
      if (attribute.VariationOf == null)
        return false;
      var property = attribute.CustomProperties.Find("DateTimeVariationType");
      if (property == null)
        return false;
      var type = property.Value as string;
      if (string.IsNullOrEmpty(type))
        return false;
      try
      {
        // Enum.Parse is case-sensitive and throws for names it does not know; the empty catch
        // below turns that failure into false.
        var variationType = (SemanticModelTools.DateTimeVariationType) Enum.Parse(typeof (SemanticModelTools.DateTimeVariationType), type);
        switch (variationType)
        {
          case SemanticModelTools.DateTimeVariationType.Epoch:
          case SemanticModelTools.DateTimeVariationType.Era:
          case SemanticModelTools.DateTimeVariationType.Week:
          case SemanticModelTools.DateTimeVariationType.TimePeriod:
            return true;
          default:
            return false;
        }
      }
      catch
      {
      }
      return false;
    }

    /// <summary>
    /// Rejects a name that is empty or fails the shared logical table and column name pattern, then
    /// rejects a name already used by a field of the owning entity. The error message depends on
    /// the kind of field found: the attribute message for an Attribute, the relation message for
    /// any other field.
    /// </summary>
    void VerifyName(IPropertyDescription description, object value)
    {
      var name = (string) value;
      if(String.IsNullOrEmpty(name)
        ||!Regex.IsMatch(name, InputOutputProcessor.LogicalTableAndColumnNameValidationExpression))
      {
        throw new ArgumentException(SR.Exception_AttributeNameIsRequiredAndShouldNotContainSpecialCharacters);
      }
      // _instance is the edited attribute held by the base class; the lookup covers every field of
      // its entity, not only attributes.
      var field = _instance.Entity.Fields.Find(name);
      if(field != null)
      {
        throw new ArgumentException((field is Attribute) ? SR.PropertyEditorAttributeNameAlreadyExists : SR.PropertyEditorRelationNameAlreadyExists);
      }
    }

    /// <summary>
    /// Accepts a format only if formatting a sample value of the attribute's data type succeeds:
    /// DateTimeVal for DateTime, 1.23 for Decimal and Float, and 123 for Integer. Any other data
    /// type rejects every non-empty format. A FormatException is rethrown as ArgumentException, the
    /// same exception type VerifyName uses.
    /// </summary>
    private static void VerifyFormat(IPropertyDescription description, object value)
    {
      var format = (string) value;
      if (String.IsNullOrEmpty(format)) //allow to reset format in old messed projects
        return;
      // The cast sits outside the try block, so a description that is not a PropertyDescription
      // over an Attribute fails with InvalidCastException instead of the ArgumentException below.
      var attribute = (Attribute) ((PropertyDescription) description).Instance;
      try
      {
        switch (attribute.DataType)
        {
          case DataType.DateTime:
            DateTimeVal.ToString(format);
            break;
          case DataType.Decimal:
            (1.23M).ToString(format);
            break;
          case DataType.Float:
            1.23.ToString(format);
            break;
          case DataType.Integer:
            123.ToString(format);
            break;
          default:
            // Sends unsupported data types through the same catch as a bad format, so both get one
            // message.
            throw new FormatException();
        }
      }
      catch(FormatException)
      {
        throw new ArgumentException("The provided format is not supported.");
      }
    }

    #endregion Helpers
  }
}
