/*
 * Extension methods that turn objects into bytes or text and back: DataContract XML, DataContract
 * JSON, and BinaryFormatter. The BinaryFormatter pair writes ReportParameter through a surrogate;
 * on reading, a binder maps type names that have moved between namespaces, and the surrogate
 * accepts two field-name layouts. JoinEscaped and SplitEscaped are an inverse pair that pack a
 * string list, nulls included, into one delimited string. The JSON methods use the UTF-8 helpers
 * at the end for bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;

namespace QuaveRen.Server
{
    public static class SerializationExtension
    {
        /// <summary>
        /// After a backslash this marks a null element: JoinEscaped writes a backslash followed by
        /// "0", and SplitEscaped reads that pair back as null.
        /// </summary>
        private const string NullValue = "0";

        /// <summary>
        /// A null graph gives null, not an empty array. The serializer is built for the declared T,
        /// so runtime subtypes in the graph must be passed in knownTypes.
        /// </summary>
        internal static byte[] ToContractData<T>(this T graph, params Type[] knownTypes) where T : class
        {
            if (graph == null)
            {
                return null;
            }

            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractSerializer(typeof (T), knownTypes);
                serializer.WriteObject(stream, graph);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Null data gives null; reading needs the same T and known types that were used to write.
        /// </summary>
        internal static T FromContractData<T>(this byte[] data, params Type[] knownTypes) where T : class
        {
            if (data == null)
            {
                return null;
            }

            using (var stream = new MemoryStream(data))
            {
                var serializer = new DataContractSerializer(typeof (T), knownTypes);
                return (T)serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// The JSON bytes are decoded with GetString, which matches the UTF-8 encoding that
        /// ConvertFromJson uses with GetBytes.
        /// </summary>
        public static string ConvertToJson<T>(this T value)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                serializer.WriteObject(stream, value);

                return GetString(stream.ToArray());
            }
        }

        public static T ConvertFromJson<T>(this string value)
        {
            // default(T) is the fallback for empty input: for example 0 for int and null for a
            // class.
            return (T)ConvertFromJson(value, typeof(T), default(T));
        }

        public static object ConvertFromJson(this string value, Type type, object defaultValue)
        {
            // Null or empty text becomes "[]" when the target type is a collection, so the result
            // is an empty collection; any other type gets defaultValue without parsing.
            if (string.IsNullOrEmpty(value))
            {
                if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
                {
                    value = "[]";
                }
                else
                {
                    return defaultValue;
                }
            }

            using (var memory = new MemoryStream(GetBytes(value)))
            {
                var serializer = new DataContractJsonSerializer(type);
                return serializer.ReadObject(memory);
            }
        }

        /// <summary>
        /// Null gives null. The surrogate is registered for every streaming context, so each
        /// ReportParameter in the graph is written through it.
        /// </summary>
        public static byte[] ToBinaryData<T>(this T obj) where T : class
        {
            if (obj == null)
            {
                return null;
            }

            using (var stream = new MemoryStream())
            {
                var surrogateSelector = new SurrogateSelector();
                surrogateSelector.AddSurrogate(typeof(ReportParameter), new StreamingContext(StreamingContextStates.All), new ReportParameterSerializationSurrogate());
                var serializer = new BinaryFormatter {SurrogateSelector = surrogateSelector};
                serializer.Serialize(stream, obj);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Resolves type names in this order when reading: the one renamed result type is mapped
        /// first; then the assembly already loaded with the same simple name is searched; then
        /// names in the Implementation namespace are moved to the Documents namespace; then
        /// Implementation type arguments inside generic names are rewritten; otherwise null is
        /// returned.
        /// </summary>
        private class CustomBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Check for render result which was renamed
                if (typeName == "QuaveRen.Server.Implementation.RenderTaskResult")
                {
                    typeName = "QuaveRen.Server.Implementation.ReportTaskResult";
                }

                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => assemblyName.Split(',')[0] == x.GetName().Name);

                if (null != assembly)
                {
                    Type type;
                    try
                    {
                        type = assembly.GetType(typeName, false);
                        if (null != type)
                        {
                            return type;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed lookup is traced, and resolution goes on to the namespace
                        // mappings below instead of failing.
                        DiagContext.Global.TraceWarning("Failed to load type during deserialization of type {0} with assembly name {1}, exception {2}", typeName, assemblyName, ex);
                    }
                }

                // Check if we have renamed extensibility type
                // workaround for broken legacy serializer
                var extensibilityAssembly = typeof(ReportParameter).Assembly;
                // Example: "QuaveRen.Server.Implementation.ReportParameter" becomes
                // "QuaveRen.Server.Documents.ReportParameter", looked up in the assembly that
                // defines ReportParameter; if that assembly lacks the type, the result is null.
                if (typeName.StartsWith("QuaveRen.Server.Implementation"))
                {
                    typeName = typeName.Replace("QuaveRen.Server.Implementation", "QuaveRen.Server.Documents");
                    return extensibilityAssembly.GetType(typeName, false);
                }

                // removed extensibility dependencies
                if (typeName.Contains("[QuaveRen.Server.Implementation"))
                {
                    // Each bracketed argument such as "[QuaveRen.Server.Implementation.Foo, Asm,
                    // Version=1]" becomes "[QuaveRen.Server.Documents.Foo, <that assembly's full
                    // name>]". The capture takes only word characters, so anything up to the
                    // closing bracket is replaced.
                    typeName = Regex.Replace(
                        typeName,
                        @"\[QuaveRen\.Server\.Implementation\.(?<type_name>[\w]+)[^\]]*\]",
                        match => $"[QuaveRen.Server.Documents.{match.Groups["type_name"]}, {extensibilityAssembly.FullName}]");
                    // With no matching assembly loaded, the rewritten assembly-qualified name is
                    // resolved through Type.GetType.
                    return null == assembly ? Type.GetType(typeName) : assembly.GetType(typeName, false);
                }


                return null;
            }
        }

        /// <summary>
        /// Writes ReportParameter's Name, Domain and Values under the names in NameField,
        /// DomainField and ValuesField. On reading it also accepts the underscore names, so both
        /// layouts load.
        /// </summary>
        private sealed class ReportParameterSerializationSurrogate : ISerializationSurrogate
        {
            private const string NameField = "<Name>k__BackingField";
            private const string DomainField = "<Domain>k__BackingField";
            private const string ValuesField = "<Values>k__BackingField";

            private const string OldNameField = "_name";
            private const string OldDomainField = "_domain";
            private const string OldValuesField = "_values";

            /// <summary>
            /// A single "_name" entry marks the whole record as the old layout; the scan uses up
            /// the enumerator it is given, so the caller passes a fresh one.
            /// </summary>
            private static bool IsOldFormat(SerializationInfoEnumerator enumerator)
            {
                while (enumerator.MoveNext())
                {
                    if (enumerator.Current.Name == OldNameField)
                    {
                        return true;
                    }
                }

                return false;
            }

            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                var parameter = (ReportParameter)obj;
                info.AddValue(NameField, parameter.Name);
                info.AddValue(DomainField, parameter.Domain);
                info.AddValue(ValuesField, parameter.Values);
            }

            /// <summary>
            /// Fills the passed instance in place and returns null, so the formatter keeps that
            /// instance.
            /// </summary>
            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                var parameter = (ReportParameter)obj;
                if (IsOldFormat(info.GetEnumerator()))
                {
                    parameter.Name = info.GetString(OldNameField);
                    parameter.Domain = (ReportParameterDomain)info.GetValue(OldDomainField, typeof(ReportParameterDomain));
                    parameter.Values = (string[])info.GetValue(OldValuesField, typeof(string[]));
                }
                else
                {
                    parameter.Name = info.GetString(NameField);
                    parameter.Domain = (ReportParameterDomain)info.GetValue(DomainField, typeof(ReportParameterDomain));
                    parameter.Values = (string[])info.GetValue(ValuesField, typeof(string[]));
                }

                return null;
            }
        }

        /// <summary>
        /// Null gives null; the cast throws InvalidCastException if the root object of the stream
        /// is not a T.
        /// </summary>
        public static T FromBinaryData<T>(this byte[] data) where T : class
        {
            if (data == null)
            {
                return null;
            }

            using (var stream = new MemoryStream(data))
            {
                var surrogateSelector = new SurrogateSelector();
                surrogateSelector.AddSurrogate(typeof(ReportParameter), new StreamingContext(StreamingContextStates.All), new ReportParameterSerializationSurrogate());
                var deserializer = new BinaryFormatter {Binder = new CustomBinder(), SurrogateSelector = surrogateSelector};
                return (T) deserializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// Example with ',' as delimiter: ["a,b", null, "c\"] gives a\,b,\0,c\\ — the delimiter and
        /// backslash are escaped, and null becomes the null marker. The backslash cannot be the
        /// delimiter because it is the escape character.
        /// </summary>
        public static string JoinEscaped(this IEnumerable<string> values, char delimiter)
        {
            if (delimiter == '\\')
            {
                throw new ArgumentException($"The '\\' char is not acceptable.", nameof(delimiter));
            }

            var builder = new StringBuilder();

            var isFirst = true;
            foreach (var value in values)
            {
                if (!isFirst)
                {
                    builder.Append(delimiter);
                }
                else
                {
                    isFirst = false;
                }

                // The null marker takes the element's place, and nothing else is written for it.
                if (value == null)
                {
                    builder.Append('\\' + NullValue);
                    continue;
                }

                foreach (var c in value)
                {
                    if ('\\' == c || delimiter == c)
                    {
                        builder.Append('\\');
                    }

                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Reverses JoinEscaped. An empty string yields no elements, so a list holding one empty
        /// string comes back empty.
        /// </summary>
        public static IEnumerable<string> SplitEscaped(this string value, char delimiter)
        {
            if (delimiter == '\\')
            {
                throw new ArgumentException($"The '\\' char is not acceptable.", nameof(delimiter));
            }

            if (string.IsNullOrEmpty(value))
            {
                yield break;
            }

            var result = new StringBuilder();

            var wasSlash = false;
            var nullValueIndex = 0;
            foreach (var c in value)
            {
                // After a backslash, the characters of NullValue are matched one at a time; any
                // other character is kept literally, which undoes the escaping of the delimiter
                // and of the backslash.
                if (wasSlash)
                {
                    if (nullValueIndex < NullValue.Length && c == NullValue[nullValueIndex])
                    {
                        nullValueIndex++;
                        continue;
                    }

                    wasSlash = false;

                    // The character after a complete marker is the delimiter that ends the null
                    // element, so it is consumed here. In a\,b,\0,c the ',' after "\0" yields
                    // null, and "c" starts the next element.
                    if (nullValueIndex == NullValue.Length) // we reached \0 which is a null value
                    {
                        nullValueIndex = 0;
                        yield return null;
                        continue;
                    }

                    nullValueIndex = 0; // just \ without 0, we continue reading string like following char is not a control sequence here
                }
                else
                {
                    if ('\\' == c)
                    {
                        wasSlash = true;
                        continue;
                    }

                    // Only an unescaped delimiter ends an element; in a\,b the first ',' stays
                    // part of "a,b".
                    if (delimiter == c)
                    {
                        yield return result.ToString();
                        result = new StringBuilder();
                        continue;
                    }
                }

                result.Append(c);
            }

            // A null marker at the very end has no delimiter after it to trigger the branch above,
            // so it is handled here.
            if (nullValueIndex == NullValue.Length) // we reached \0 which is a null value
            {
                yield return null;
            }
            else
            {
                yield return result.ToString();
            }
        }

        /// <summary>
        /// Extension method which converts string value to bytes using forced encoding (UTF-8).
        /// </summary>
        public static byte[] GetBytes(this string value)
        {
            // Encoding.UTF8 throws ArgumentNullException for a null string.
            return Encoding.UTF8.GetBytes(value);
        }

        /// <summary>
        /// Gets string using forced encoding (UTF-8)
        /// </summary>
        public static string GetString(this byte[] value)
        {
            // Decodes the bytes as UTF-8 and throws ArgumentNullException for a null array.
            return Encoding.UTF8.GetString(value);
        }
    }
}
