/*
 * Holds a user name, attributes and group names, and moves them through a compact base64 binary
 * form for embedding in tickets. Serialize writes the attributes and groups but not the user name,
 * so Deserialize takes the name separately. Deserialize returns null on empty input, an unknown
 * version or any read error. Size gives a rough byte estimate that UserDataCache uses for its
 * accounting. Equals and GetHashCode compare attributes and groups ignoring case and order, and
 * leave the user name out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider
{
    [Serializable]
    internal sealed class UserData
    {
        private readonly IDictionary<string, string> _attributes;
        private readonly string[] _groups;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserData"/> class.
        /// </summary>
        /// <param name="user">A user name</param>
        /// <param name="attributes">User properties (case insensitive).</param>
        /// <param name="groups">User groups.</param>
        public UserData(string user, IDictionary<string, string> attributes, string[] groups)
        {
            if (attributes == null)
                throw new ArgumentNullException("attributes");

            _attributes = attributes;
            // A null group list becomes an empty array, so Groups, Size and Equals can rely on a
            // non-null array.
            _groups = groups ?? new string[0];
            User = user;
        }

        public string User { get; private set; }

        public IDictionary<string, string> Attributes { get { return _attributes; } }

        public string[] Groups { get { return _groups; } }

        /// <summary>
        /// Returns null for a missing name; matching follows the dictionary's own comparer.
        /// </summary>
        public string GetAttribute(string name)
        {
            string value;
            if (!_attributes.TryGetValue(name, out value))
                return null;
            return value;
        }

        /// <summary>
        /// Layout: byte version 1, an Int32 attribute count, then each key and value as an Int32
        /// byte length plus UTF-8 bytes, then an Int32 group count, then each group the same way.
        /// The Int32 values are little-endian. For example, one attribute "cn"="x" and no groups
        /// gives 1 + 4 + (4+2) + (4+1) + 4 = 20 bytes, or 28 base64 characters. A null key, value
        /// or group makes Encoding.UTF8.GetBytes throw.
        /// </summary>
        public string Serialize()
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    // Version
                    writer.Write((byte)1);

                    // Attributes
                    writer.Write(Attributes.Count);
                    foreach (var kvp in Attributes)
                    {
                        WriteString(writer, kvp.Key);
                        WriteString(writer, kvp.Value);
                    }
                    
                    // Groups
                    writer.Write(Groups.Length);
                    foreach (var s in Groups)
                    {
                        WriteString(writer, s);
                    }

                    stream.Flush();
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
        }

        private static void WriteString(BinaryWriter writer, string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// Reads the length prefix written by WriteString, then that many bytes, and decodes them
        /// as UTF-8.
        /// </summary>
        private static string ReadString(BinaryReader reader)
        {
            var length = reader.ReadInt32();
            var bytes = new byte[length];
            reader.Read(bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        public static UserData Deserialize(string user, string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;

            try
            {
                var data = Convert.FromBase64String(s);
                using (var stream = new MemoryStream(data))
                {
                    using (var reader = new BinaryReader(stream))
                    {
                        // Version
                        var version = reader.ReadByte();
                        if (version == 1)
                        {
                            // Attributes

                            var count = reader.ReadInt32();

                            // The rebuilt dictionary ignores case. A repeated key makes Add throw,
                            // and the catch below turns that into null.
                            var attributes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                            for (var i = 0; i < count; i++)
                            {
                                var key = ReadString(reader);
                                var value = ReadString(reader);
                                attributes.Add(key, value);
                            }

                            // Groups
                            count = reader.ReadInt32();

                            var groups = new string[count];
                            for (var i = 0; i < count; i++)
                            {
                                groups[i] = ReadString(reader);
                            }

                            return new UserData(user, attributes, groups);
                        }
                    }
                }
                // Reached only when the version byte is not 1.
                return null;
            }
            catch (Exception ex)
            {
                Diagnostics.DiagContext.Instance.TraceError("Unable to deserialize user data. Error: {0}.", ex.Message);
                return null;
            }

        }

        /// <summary>
        /// Estimated size of user data in bytes.
        /// </summary>
        public int Size
        {
            // Estimate: 8 bytes of fixed overhead plus 2 bytes per character of every key, value
            // and group. For example, "cn"="bob" with group "admins" gives 8 + 4 + 6 + 12 = 30.
            // Attribute values must be non-null here, because each Length is read.
            get
            {
                // + object number field.
                const int objectOffset = sizeof(int) * 2;
                var result = objectOffset;
                foreach (var pair in _attributes)
                {
                    result += pair.Key.Length * sizeof(char);
                    result += pair.Value.Length * sizeof(char);
                }
                foreach (var s in _groups)
                {
                    result += s.Length * sizeof(char);
                }
                return result;
            }
        }

        /// <summary>
        /// Returns a clone of the current instance.
        /// </summary>
        /// <returns>Clone of the instance.</returns>
        public UserData Clone()
        {
            // Shallow: the clone shares the same attribute dictionary and group array.
            return new UserData(User, _attributes, _groups);
        }

        /// <summary>
        /// XOR of the case-insensitive hashes of the keys, the non-null values and the non-null
        /// groups, so entry order does not change the result.
        /// </summary>
        public override int GetHashCode()
        {
            var result = 0;
            foreach (var pair in _attributes)
            {
                result ^= StringComparer.InvariantCultureIgnoreCase.GetHashCode(pair.Key);
                if (pair.Value != null)
                    result ^= StringComparer.InvariantCultureIgnoreCase.GetHashCode(pair.Value);
            }
            foreach (var s in _groups)
            {
                if (s != null)
                    result ^= StringComparer.InvariantCultureIgnoreCase.GetHashCode(s);
            }
            return result;
        }

        /// <summary>
        /// The group arrays must have the same length, and each group of this instance must appear
        /// in the other, ignoring case and order. Attributes are compared by AreEqual, and the user
        /// name is not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as UserData;
            if (other == null)
                return false;

            if (_groups.Length != other._groups.Length)
                return false;

            if (!AreEqual(_attributes, other._attributes, StringComparison.InvariantCultureIgnoreCase))
                return false;

            foreach (var s in _groups)
            {
                if (!other._groups.Contains(s,StringComparer.InvariantCultureIgnoreCase))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// True when the counts are equal and every key of x is found in y, through y's comparer,
        /// with a matching value under the given comparison.
        /// </summary>
        private static bool AreEqual(IDictionary<string, string> x, IDictionary<string, string> y, StringComparison comparison)
        {
            if (x.Count != y.Count)
                return false;

            foreach (var kvp in x)
            {
                string value;
                if (!y.TryGetValue(kvp.Key, out value))
                    return false;
                if (string.Compare(kvp.Value, value, comparison) != 0)
                    return false;
            }
            return true;
        }
    }
}
