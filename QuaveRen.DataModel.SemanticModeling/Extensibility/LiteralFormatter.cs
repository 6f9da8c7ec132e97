/*
 * Turns a value into SQL literal text according to a model DataType. Format accepts one value or
 * any enumerable of values and returns one literal per element. Each element goes through
 * FormatValue, which maps null, DBNull and Unknown to NULL and dispatches the rest by data type.
 * The per-type methods are virtual, so a subclass can change the literal syntax for one type and
 * keep the rest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Extensibility
{
    public class LiteralFormatter
    {
        public string[] Format(DataType dataType, object value)
        {
            return Enumerate(dataType, value).ToArray();
        }

        IEnumerable<string> Enumerate(DataType dataType, object value)
        {
            var collection = value as IEnumerable;
            // Strings and byte arrays are enumerable but stand for single values, so "abc" gives
            // one literal rather than three characters.
            if (collection == null || value is string || value is byte[])
            {
                yield return FormatValue(dataType, value);
                yield break;
            }
            foreach (var item in collection)
            {
                yield return FormatValue(dataType, item);
            }
        }

        string FormatValue(DataType dataType, object value)
        {
            // A null or DBNull value gives NULL whatever its type, and DataType.Unknown gives NULL
            // whatever the value.
            if (value == null || value is DBNull || dataType == DataType.Unknown)
            {
                return "NULL";
            }

            switch (dataType)
            {
                case DataType.Boolean:
                    return FormatBoolean(value);
                case DataType.DateTime:
                    // The cast requires a boxed DateTime; any other runtime type throws
                    // InvalidCastException, and Binary below likewise needs a byte[].
                    return FormatDateTime((DateTime)value);
                case DataType.Decimal:
                    return FormatDecimal(value);
                case DataType.Float:
                    return FormatFloat(value);
                case DataType.Integer:
                    return FormatInteger(value);
                case DataType.String:
                    return FormatString(Convert.ToString(value, CultureInfo.InvariantCulture));
                case DataType.Binary:
                    return FormatBinary((byte[])value);
                case DataType.All:
                case DataType.EntityKey:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        protected virtual string FormatDateTime(DateTime value)
        {
            // Milliseconds are written only when nonzero; a value with 250 ms ends in .250 inside
            // the quotes.
            var format = value.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff";
            return string.Format("'{0}'", value.ToString(format, CultureInfo.InvariantCulture));
        }

        protected virtual string FormatString(string value)
        {
            // Doubles each apostrophe and adds the N prefix, so it's becomes N'it''s'.
            return string.Format("N'{0}'", value.Replace("'", "''"));
        }

        protected virtual string FormatBinary(byte[] value)
        {
            // Bytes 0x0A and 0xFF give 0x0AFF, since BitConverter writes "0A-FF" and the dashes
            // are stripped.
            return "0x" + BitConverter.ToString(value).Replace("-", string.Empty);
        }

        protected virtual string FormatFloat(object value)
        {
            // The round-trip format R keeps enough digits for a float or double to parse back to
            // the same value.
            return value is float || value is double
                ? ((IFormattable)value).ToString("R", CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        protected virtual string FormatBoolean(object value)
        {
            return Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "1" : "0";
        }

        protected virtual string FormatDecimal(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        protected virtual string FormatInteger(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
