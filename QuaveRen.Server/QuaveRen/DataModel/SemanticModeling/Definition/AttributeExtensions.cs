/*
 * Reads the date/time variation kind stored on an attribute and maps each kind to a .NET date/time
 * format string. HasFixedFormat builds on GetDateTimeVariationType, and GetFormat turns a kind
 * into the format to apply.
 */
using QuaveRen.DataModel.RelationalProvider.Generation;
using QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    internal static class AttributeExtensions
    {
        private const string DayFormat = "D";
        private const string MonthFormat = "Y";
        private const string MonthNameFormat = "MMMM";
        private const string YearFormat = "yyyy";

        internal const string QuarterNumberFormat = "#";

        public static DateTimeVariationType? GetDateTimeVariationType(this Attribute attribute)
        {
            // Only an attribute that is a variation of another one can carry a kind; any other
            // attribute yields null.
            if (attribute.VariationOf != null)
            {
                var prop = attribute.CustomProperties.Find("DateTimeVariationType");
                if (prop != null)
                {
                    var value = prop.Value as string;
                    if (value != null)
                    {
                        // Enum.Parse is case-sensitive here and throws when the stored text names
                        // no member of the enum.
                        return (DateTimeVariationType)System.Enum.Parse(typeof(DateTimeVariationType), value);
                    }
                }
            }

            return null;
        }

        public static bool HasFixedFormat(this Attribute attribute)
        {
            var type = attribute.GetDateTimeVariationType();
            // True for every stored kind except QuarterNumber, whose "#" pattern is numeric; false
            // when no kind is stored.
            return type.HasValue && type.Value != DateTimeVariationType.QuarterNumber;
        }

        public static string GetFormat(this DateTimeVariationType type)
        {
            switch (type)
            {
                case DateTimeVariationType.Date:
                    return DayFormat;
                case DateTimeVariationType.Month:
                    return MonthFormat;
                case DateTimeVariationType.MonthName:
                    return MonthNameFormat;
                case DateTimeVariationType.QuarterNumber:
                    return QuarterNumberFormat;
                case DateTimeVariationType.Year:
                    return YearFormat;
            }

            // Reached only for an enum value that matches none of the cases above.
            return null;
        }
    }
}
