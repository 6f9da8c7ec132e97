/*
 * Converts a UserContext to and from a Base64 string in a compact binary form, and also renders it
 * as a readable key=value string or as a flat dictionary. Each key is written as a marker byte (1
 * for a single value, 2 for a list) followed by length-prefixed UTF-8 strings. Deserialize reads
 * the same layout back into a UserContextImpl. Null or empty keys are skipped in every output. A
 * key's single value is read first, and its list is used only when there is no single value.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace QuaveRen.Server.Security
{
    public static class UserContextExtensions
    {
        private const byte SingleValue = 1;
        private const byte MultiValue = 2;

        public static string Serialize(this UserContext userContext)
        {
            if(userContext == null)
            {
                // A null context gives an empty string rather than null. An empty context also
                // encodes to an empty string, and Deserialize turns either one back into an empty
                // context.
                return "";
            }
            var serialized = new MemoryStream();
            var writer = new BinaryWriter(serialized, Encoding.UTF8);

            foreach (var key in userContext.Keys)
            {
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }
                var value = userContext.GetValue(key);
                // The list is read only when GetValue returns null, so a key that also has a
                // single value never has its list written.
                if (value != null)
                {
                    serialized.WriteByte(SingleValue);
                    writer.Write(key);
                    writer.Write(value);
                }
                else
                {
                    var values = userContext.GetValues(key);
                    if(values == null)
                    {
                        continue;
                    }
                    serialized.WriteByte(MultiValue);
                    writer.Write(key);
                    // The count is stored as a string, not an int, so Deserialize reads it with
                    // ReadString and int.Parse; e.g. three items write "3" and then the three
                    // strings.
                    writer.Write(values.Length.ToString());
                    foreach (var item in values)
                    {
                        writer.Write(item);
                    }
                }
            }
            serialized.Flush();
            // MemoryStream.ToArray still returns the contents after Close, which is why the bytes
            // are taken only after the stream is closed.
            serialized.Close();

            return System.Convert.ToBase64String(serialized.ToArray());
        }

        public static UserContext Deserialize(this string s)
        {
            var serialized = new MemoryStream(System.Convert.FromBase64String(s));
            var reader = new BinaryReader(serialized, Encoding.UTF8);

            var userContext = new UserContextImpl();

            int b;
            // ReadByte returns -1 at the end of the data, which ends the loop. A marker other than
            // 1 or 2 is passed over without reading anything, and the next byte is taken as a
            // marker.
            while ((b = serialized.ReadByte()) >= 0)
            {
                string key;
                switch (b)
                {
                    case SingleValue:
                        {
                            key = reader.ReadString();
                            var value = reader.ReadString();
                            userContext.SetValue(key, value);
                        }
                        break;

                    case MultiValue:
                        {
                            key = reader.ReadString();
                            // int.Parse throws on a count that is not a number, and ReadString
                            // throws past the end of the data, so truncated or altered input
                            // raises an exception instead of returning a partial context.
                            var cnt = int.Parse(reader.ReadString());
                            var values = new List<string>();
                            for (var i = 0; i < cnt; i++)
                            {
                                var value = reader.ReadString();
                                values.Add(value);
                            }
                            userContext.SetValues(key, values.ToArray());
                        }
                        break;
                }
            }
            return userContext;
        }

        public static string GetKeyValueString(this UserContext userContext)
        {
            if (userContext == null)
            {
                return string.Empty;
            }
            // Each key becomes key=(values), with each value quoted, inner quotes doubled and
            // entries joined by ';'; e.g. key a with values x and o'k gives a=('x','o''k').
            return string.Join(";", userContext.Keys.Where(key => !string.IsNullOrEmpty(key))
                                                    .Select(key => string.Format("{0}=({1})", key,
                                                            string.Join(",", userContext.EnumerateValues(key).Select(value => string.Format("'{0}'", value.Replace("'", "''")))
                                                                                                                  .ToArray())))
                                                    .ToArray());
        }

        public static IDictionary<string,string> ToDictionary(this UserContext userContext)
        {
            if(userContext == null)
            {
                return new Dictionary<string, string>();
            }
            // Distinct keeps ToDictionary from throwing when a key is held both as a single value
            // and as a list. List items are joined with commas, e.g. [x, y] becomes "x,y".
            return userContext.Keys
                .Where(key => !string.IsNullOrEmpty(key))
                .Distinct()
                .ToDictionary(key => key, key => string.Join(",", userContext.EnumerateValues(key)));
        }

        /// <summary>
        /// Yields the single value if there is one, otherwise each item of the list, otherwise
        /// nothing.
        /// </summary>
        private static IEnumerable<string> EnumerateValues(this UserContext userContext, string key)
        {
            var value = userContext.GetValue(key);
            if (value != null)
            {
                yield return value;
            }
            else
            {
                var values = userContext.GetValues(key);
                if (values != null)
                {
                    foreach(var item in values)
                    {
                        yield return item;
                    }
                }
            }
        }
    }
}
