using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;

namespace QuaveRen.Server
{
    /// <summary>
    /// Small helpers the runner calls on dictionaries, setting collections, streams, strings and
    /// endpoint addresses.
    /// </summary>
    public static class RunnerExtensions
    {
        /// <summary>
        /// The value under the key as T, or <paramref name="default"/> when the key is missing or
        /// holds a value of another type.
        /// </summary>
        public static T Get<T>(this IDictionary<string, object> dictionary, string key, T @default)
        {
            object value;
            return dictionary.TryGetValue(key, out value) && value is T ? (T)value : @default;
        }

        /// <summary>
        /// The setting under the key converted to T, or <paramref name="default"/> when it is
        /// missing or cannot be converted.
        /// </summary>
        public static T Get<T>(this NameValueCollection settings, string key, T @default)
        {
            return ConvertOrDefault(settings[key], @default);
        }

        /// <summary>
        /// As Get, for a dictionary of setting texts that may be null.
        /// </summary>
        public static T GetSafe<T>(this IDictionary<string, string> settings, string key, T @default)
        {
            string value;
            return settings != null && settings.TryGetValue(key, out value) ? ConvertOrDefault(value, @default) : @default;
        }

        /// <summary>
        /// Reads the stream to its end into a new seekable stream at position 0, and closes it.
        /// </summary>
        public static Stream Copy(this Stream stream)
        {
            var copy = new MemoryStream();
            using (stream)
            {
                stream.CopyTo(copy);
            }

            copy.Position = 0;
            return copy;
        }

        /// <summary>
        /// Reads the stream from its current position to its end.
        /// </summary>
        public static byte[] ToByteArray(this Stream stream)
        {
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Bytes of a text of hexadecimal digit pairs, e.g. "0a1B" gives { 0x0a, 0x1b }.
        /// </summary>
        public static byte[] ParseHex(this string hex)
        {
            if (hex.Length % 2 != 0)
            {
                throw new FormatException("A hexadecimal text must have an even number of digits.");
            }

            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            return bytes;
        }

        /// <summary>
        /// The address as WS-Addressing 1.0 endpoint reference XML (read back with
        /// EndpointAddress.ReadFrom).
        /// </summary>
        public static string SerializeToString(this EndpointAddress endpoint)
        {
            var builder = new MemoryStream();
            using (var writer = XmlWriter.Create(builder))
            {
                endpoint.WriteTo(AddressingVersion.WSAddressing10, writer);
            }

            return Encoding.UTF8.GetString(builder.ToArray());
        }

        private static T ConvertOrDefault<T>(string value, T @default)
        {
            if (value == null)
            {
                return @default;
            }

            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
            }
            catch (Exception e) when (e is FormatException || e is NotSupportedException || e.InnerException is FormatException)
            {
                return @default;
            }
        }
    }
}
