/*
 * Gives derived serializers helpers that build a container element of child elements and that turn
 * element text into values without failing on bad input. Each non-nullable parser falls back to
 * zero, false, DateTime's default or the enum's zero value, while the nullable forms return null
 * so that a missing value can be told apart from zero.
 */
namespace QuaveRen.Server.Serialization
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Xml.Linq;
  using System.Globalization;

  /// <summary>
  /// Helper class with methods for serialization/deserialization of some AR Server objects to xml format
  /// </summary>
  public abstract class ScheduleSerializerBase
  {
    protected static XElement CreateCollectionElement(IEnumerable collection, string collectionElementName, string elementName)
    {
      if (collection == null) throw new ArgumentNullException("collection");
      var collectionElement = new XElement(collectionElementName);
      foreach (var x in collection)
        collectionElement.Add(new XElement(elementName, x));
      return collectionElement;
    }

    protected static XElement CreateCollectionElement<T>(IEnumerable<T> collection, string collectionElementName, Func<T, XElement> createElement)
    {
      if (collection == null) throw new ArgumentNullException("collection");
      var collectionElement = new XElement(collectionElementName);
      foreach (T x in collection)
        collectionElement.Add(createElement(x));
      return collectionElement;
    }

    protected static string ConvertDate(DateTime date)
    {
      // The "o" round-trip format keeps full precision and the Kind, which ParseDateSafe restores
      // through DateTimeStyles.RoundtripKind.
      return date.ToString("o");
    }

    protected static DateTime ParseDateSafe(string valueString)
    {
      DateTime dateTime;
      // A null provider uses the current culture; null or unparsable text gives new DateTime(),
      // which is DateTime.MinValue.
      if (!DateTime.TryParse(valueString, null, DateTimeStyles.RoundtripKind, out dateTime)) return new DateTime();
      return dateTime;
    }

    protected static int ParseIntSafe(string valueString)
    {
      int value;
      if (!int.TryParse(valueString, out value)) return 0;
      return value;
    }

    protected static int? ParseNullableIntSafe(string valueString)
    {
      int value;
      if (!int.TryParse(valueString, out value)) return null;
      return value;
    }

    protected static bool ParseBoolSafe(string valueString)
    {
      bool value;
      // bool.TryParse accepts "true" or "false" in any case but not "1", so "1" gives false.
      if (!bool.TryParse(valueString, out value)) return false;
      return value;
    }

    protected static bool? ParseNullableBoolSafe(string valueString)
    {
      bool value;
      if (!bool.TryParse(valueString, out value)) return null;
      return value;
    }

    protected static TEnum ParseEnumSafe<TEnum>(string valueString)
    {
      TEnum result = default(TEnum);
      try
      {
        // Enum.Parse also accepts numeric text; a number outside the underlying type's range
        // throws OverflowException, which leaves the default value.
        result = (TEnum)Enum.Parse(typeof(TEnum), valueString);
      }
      catch (OverflowException)
      {
        // ignore
      }
      return result;
    }

    protected static TEnum? ParseNullableEnum<TEnum>(string valueString)
      where TEnum : struct
    {
      // Null or empty text returns null before Enum.Parse is reached.
      if (string.IsNullOrEmpty(valueString)) return null;
      try
      {
        return (TEnum)Enum.Parse(typeof(TEnum), valueString);
      }
      catch (OverflowException)
      {
        // ignore
      }
      return null;
    }
  }
}
