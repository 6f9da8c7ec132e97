/*
 * Small Linq-to-XML helpers used by the serializers. The writers add a child element only when a
 * predicate accepts the value, and the readers return the text of a child element or attribute, or
 * null or default(T) when it is absent.
 */
namespace QuaveRen.Server.Serialization
{
  using System;
  using System.Linq;
  using System.Xml.Linq;

  /// <summary>
  /// Extensions for linq-to-xml API
  /// </summary>
  internal static class LinqToXmlExtensions
  {
    /// <summary>
    /// Adds the specified element to the parent element's children if <paramref name="elementValue"/> is not null.
    /// </summary>
    internal static void AddIfPermitted(this XElement parentElement, string elementValue, string elementName)
    {
      // Only null is refused, so an empty string is still written and reads back as an empty
      // string rather than null.
      parentElement.AddIfPermitted(elementValue, elementName, x => x != null);
    }

    internal static void AddIfPermitted<T>(this XElement parentElement, T elementValue, string elementName, Func<T, bool> isPermitted)
    {
      if (isPermitted(elementValue))
      {
        parentElement.Add(new XElement(elementName, elementValue));
      }
    }

    internal static void AddIfPermitted<T>(this XElement parentElement, T elementValue, Func<T, Object> valueConverter, string elementName, Func<T, bool> isPermitted)
    {
      if (isPermitted(elementValue))
      {
        // The converter runs only after the value is permitted, and its result, not the raw value,
        // becomes the element content.
        parentElement.Add(new XElement(elementName, valueConverter(elementValue)));
      }
    }

    internal static void AddIfPermitted<T>(this XElement parentElement, T elementValue, Func<T, XElement> createElement, Func<T, bool> isPermitted)
    {
      if (isPermitted(elementValue))
      {
        parentElement.Add(createElement(elementValue));
      }
    }

    internal static string DeserializeIfExists(this XContainer parentElement, string elementName)
    {
      var element = parentElement.Element(elementName);
      if (element == null)
        return null;
      // Value joins all descendant text, so nested child elements would be flattened into one
      // string.
      return element.Value;
    }

    internal static T DeserializeIfExists<T>(this XContainer parentElement, string elementName, Func<string, T> valueConverter)
    {
      var element = parentElement.Element(elementName);
      // A missing element skips the converter and yields default(T), for example false for bool or
      // zero for an int or enum.
      if (element == null)
        return default(T);
      return valueConverter(element.Value);
    }

    internal static string DeserializeAttributeIfExists(this XElement element, string attributeName)
    {
      var attribute = element.Attribute(attributeName);
      if (attribute == null)
        return null;
      return attribute.Value;
    }

    internal static string[] DeserializeCollection(this XContainer container, string collectionElementName, string elementName)
    {
      return container.DeserializeCollection(collectionElementName, elementName, x => x.Value);
    }

    internal static TResult[] DeserializeCollection<TResult>(this XContainer container, string collectionElementName, string elementName, Func<XElement, TResult> deserializeElement)
    {
      var collection = container.Element(collectionElementName);
      if (collection == null)
        return null;
      // Children with other names are ignored, and matches are converted in document order; a
      // missing collection element gives null, while an empty one gives an empty array.
      return collection.Elements(elementName).Select(element => new { el = element, value = deserializeElement(element) }).Where(a => a.el != null).Select(a => a.value).ToArray();
    }
  }
}
