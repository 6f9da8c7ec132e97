using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Diagnostics;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider 
{
	/// <summary>
	/// Caches information about user and supports serialization.
	/// </summary>
	[Serializable]
	internal sealed class UserData
	{
		readonly IDictionary<string, string> _attributes;
		readonly string[] _groups;

		/// <summary>
		/// Creates an <see cref="UserData"/> instance for the user with the specified attributes and groups.
		/// </summary>
		/// <param name="user"></param>
		/// <param name="attributes"></param>
		/// <param name="groups"></param>
		public UserData(string user, IDictionary<string, string> attributes, string[] groups)
		{
			if ( attributes == null )
				throw new ArgumentNullException("attributes");

			// The dictionary is stored as given, not copied. Its comparer decides whether
			// attribute lookups ignore case.
			_attributes = attributes;
			// Null groups become an empty array so Serialize, Size, GetHashCode and Equals can
			// loop without null checks.
			_groups = groups ?? new string[0];
			User = user;
		}

		/// <summary>
		/// Username.
		/// </summary>
		public string User { get; private set; }

		/// <summary>
		/// Returns attributes of the user.
		/// </summary>
		public IDictionary<string, string> Attributes
		{
			get { return _attributes; }
		}

		/// <summary>
		/// Returns groups of the user.
		/// </summary>
		public string[] Groups
		{
			get { return _groups; }
		}

		/// <summary>
		/// Returns the value of the specified attribute.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public string GetAttribute(string name)
		{
			string v;
			return _attributes.TryGetValue(name, out v) ? v : null;
		}

		/// <summary>
		/// Serializes the <see cref="UserData"/> instance.
		/// </summary>
		/// <returns></returns>
		public string Serialize()
		{
			// The layout is a version byte (1), the attribute count, the key/value pairs, the
			// group count and then the groups. Deserialize must read in exactly this order.
			// Example: one attribute "cn"="Ann" with no groups gives 1+4+(4+2)+(4+3)+4 = 22 bytes
			// before Base64.
			using ( var stream = new MemoryStream() )
			using ( var writer = new BinaryWriter(stream) )
			{
				// serializer version
				writer.Write((byte)1);

				// serialize attributes
				writer.Write(Attributes.Count);
				foreach ( var item in Attributes )
				{
					WriteString(writer, item.Key);
					WriteString(writer, item.Value);
				}

				// serialize groups
				writer.Write(Groups.Length);
				foreach ( var group in Groups )
				{
					WriteString(writer, group);
				}

				stream.Flush();
				return Convert.ToBase64String(stream.ToArray());
			}
		}

		static void WriteString(BinaryWriter writer, string s)
		{
			// The length prefix counts UTF-8 bytes, not characters. Encoding.GetBytes throws on
			// null, so keys, values and groups must be non-null to serialize.
			var bytes = Encoding.UTF8.GetBytes(s);
			writer.Write(bytes.Length);
			writer.Write(bytes);
		}

		static string ReadString(BinaryReader reader)
		{
			var n = reader.ReadInt32();
			var bytes = new byte[n];
			reader.Read(bytes, 0, n);
			return Encoding.UTF8.GetString(bytes);
		}

		/// <summary>
		/// Deserializes the specified serialized <see cref="UserData"/> instance.
		/// </summary>
		/// <param name="s"></param>
		public static UserData Deserialize(string user, string s)
		{
			// An empty string, an unknown version byte or malformed data all yield null. Only
			// malformed data is logged.
			if ( string.IsNullOrEmpty(s) )
				return null;

			try
			{
				using ( var stream = new MemoryStream(Convert.FromBase64String(s)) )
				using ( var reader = new BinaryReader(stream) )
				{
					var version = reader.ReadByte();
					if ( version == 1 )
					{
						// read attributes
						var n = reader.ReadInt32();
						// Keys are compared ignoring case, so two stored keys differing only by
						// case make Add throw. The catch below then returns null.
						var attributes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
						for ( var i = 0; i < n; i++ )
						{
							var key = ReadString(reader);
							var value = ReadString(reader);
							attributes.Add(key, value);
						}

						// read groups
						n = reader.ReadInt32();
						var groups = new string[n];
						for ( var i = 0; i < n; i++ )
						{
							groups[i] = ReadString(reader);
						}

						return new UserData(user, attributes, groups);
					}
				}

				return null;
			}
			catch (Exception ex)
			{
				DiagContext.Instance.TraceError("Unable to deserialize user data. Error: {0}.", ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Returns a very rough estimate of the memory footprint of this instance in bytes.
		/// </summary>
		public int Size
		{
			get
			{
				// This is a rough estimate: 8 bytes plus 2 bytes per UTF-16 character. Example:
				// attribute "cn"="Ann" and group "Admins" give 8+4+6+12 = 30.
				var approx = 8;

				foreach ( var item in _attributes )
				{
					approx += 2 * item.Key.Length + 2*item.Value.Length;
				}

				foreach ( var group in _groups )
				{
					approx += 2 * group.Length;
				}

				return approx;
			}
		}

		/// <summary>
		/// Creates a shallow copy of this instance.
		/// </summary>
		/// <returns></returns>
		public UserData Clone()
		{
			// The copy shares the same dictionary and array with this instance.
			return new UserData(User, _attributes, _groups);
		}

		/// <summary>
		/// Returns the hashcode of this instance.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// XOR makes the result independent of attribute and group order, as Equals is.
			var hashCode = 0;
			foreach ( var item in _attributes )
			{
				hashCode ^= StringComparer.InvariantCultureIgnoreCase.GetHashCode(item.Key);
				if ( item.Value != null )
					hashCode ^= StringComparer.InvariantCultureIgnoreCase.GetHashCode(item.Value);
			}

			foreach ( var group in _groups )
			{
				if ( group != null )
					hashCode ^= StringComparer.InvariantCultureIgnoreCase.GetHashCode(group);
			}

			return hashCode;
		}

		/// <summary>
		/// Compares this instance to another object.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			var ud = obj as UserData;
			if ( ud == null )
				return false;

			// Groups match by count and by case-insensitive membership, ignoring order.
			if ( _groups.Length != ud._groups.Length )
				return false;

			if ( !AreEqual(_attributes, ud._attributes, StringComparison.InvariantCultureIgnoreCase) )
				return false;

			return _groups.All(group => ud._groups.Contains(group, StringComparer.InvariantCultureIgnoreCase));
		}

		static bool AreEqual(IDictionary<string, string> x, IDictionary<string, string> y, StringComparison comparison)
		{
			if ( x.Count != y.Count )
				return false;

			foreach ( var item in x )
			{
				string v;
				if ( !y.TryGetValue(item.Key, out v) )
					return false;

				if ( string.Compare(item.Value, v, comparison) != 0 )
					return false;
			}

			return true;
		}
	}
}
