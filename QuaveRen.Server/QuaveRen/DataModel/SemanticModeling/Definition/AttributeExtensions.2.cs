/*
 * Reads the DateTimeVariationType stored as a string custom property on attributes that are
 * variations of another attribute, and maps each variation type to a format string.
 */
using System;

using QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools;

namespace QuaveRen.DataModel.SemanticModeling.Definition {
	internal static class AttributeExtensions {

		private const string DayFormat = "D";
		private const string MonthFormat = "Y";
		private const string MonthNameFormat = "MMMM";
		private const string YearFormat = "yyyy";
		internal const string QuarterNumberFormat = "#";

		public static DateTimeVariationType? GetDateTimeVariationType( this Attribute attribute ) {
			// Only variation attributes carry a type, so a base attribute gives null even if the
			// property is present.
			if( attribute.VariationOf == null ) {
				return null;
			}

			var variationPropery = attribute.CustomProperties.Find( "DateTimeVariationType" );
			if( variationPropery != null && variationPropery.Value is string ) {
				// Enum.Parse is case-sensitive here and throws if the string names no member, for
				// example "month" instead of "Month".
				var result = (DateTimeVariationType) Enum.Parse( typeof( DateTimeVariationType ), (string) variationPropery.Value );
				return result;
			}
			return null;
		}

		public static bool HasFixedFormat( this Attribute attribute ) {
			DateTimeVariationType? variationType = attribute.GetDateTimeVariationType();
			// Quarter gives false even though GetFormat maps it to "#", and any other defined type
			// gives true.
			return variationType.HasValue && variationType.Value != DateTimeVariationType.Quarter;
		}

		public static string GetFormat( this DateTimeVariationType type ) {
			switch( type ) {
				case DateTimeVariationType.Day:
					// "D" and "Y" are standard .NET date patterns, while "MMMM" and "yyyy" are
					// custom patterns for the full month name and the four-digit year.
					return DayFormat;
				case DateTimeVariationType.Month:
					return MonthFormat;
				case DateTimeVariationType.MonthName:
					return MonthNameFormat;
					case DateTimeVariationType.Quarter:
						// "#" is a numeric custom format, so it applies to a quarter number rather
						// than to a date.
						return QuarterNumberFormat;
				case DateTimeVariationType.Year:
					return YearFormat;
				default:
					// Enum members not listed above have no format.
					return null;
			}
		}
	}
}
