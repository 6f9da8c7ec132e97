/*
 * Turns a user context into a Base64 string and back, and into two flat forms for display and
 * lookup. Serialize writes one record per key: a type byte, then BinaryWriter's length-prefixed
 * UTF-8 strings. Deserialize reads these records in the same order until the stream ends. A single
 * value takes precedence over multiple values for a key, here and in EnumerateValues. A null
 * context serializes to "", and "" deserializes to an empty context rather than null.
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
			if (userContext == null)
			{
				return ""; // to track anonymous user in this manner
			}
			var ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8);

			foreach (string key in userContext.Keys)
			{
				if (string.IsNullOrEmpty(key))
					continue;
				string sv = userContext.GetValue(key);
				if (sv != null)
				{
					// The tag byte goes straight to the stream between the writer's strings, and
					// Deserialize reads it back with ms.ReadByte.
					ms.WriteByte(SingleValue);
					bw.Write(key);
					bw.Write(sv);
				}
				else
				{
					string[] mv = userContext.GetValues(key);
					if (mv != null)
					{
						ms.WriteByte(MultiValue);
						bw.Write(key);
						// The count is stored as text, so three values write "3", which is read
						// back with int.Parse.
						bw.Write(mv.Length.ToString());
						foreach (string s in mv)
							bw.Write(s);
					}
				}
			}
			ms.Flush();
			ms.Close();
			// MemoryStream.ToArray still returns the written bytes after Close.
			return System.Convert.ToBase64String(ms.ToArray());
		}

		public static UserContext Deserialize(this string s)
		{
			byte[] bytes = System.Convert.FromBase64String(s);
			MemoryStream ms = new MemoryStream(bytes);
			BinaryReader br = new BinaryReader(ms, Encoding.UTF8);
			UserContextImpl userContext = new UserContextImpl();
			int recordType;
			// ReadByte returns -1 at the end of the bytes, which ends the loop.
			while ((recordType = ms.ReadByte()) >= 0)
			{
				switch (recordType)
				{
					case SingleValue:
						string key = br.ReadString();
						string value = br.ReadString();
						userContext.SetValue(key, value);
						break;
					case MultiValue:
						key = br.ReadString();
						int n = int.Parse(br.ReadString());
						var res = new List<string>();
						for (int i = 0; i < n; i++)
						{
							value = br.ReadString();
							res.Add(value);
						}
						userContext.SetValues(key, res.ToArray());
						break;
				}
			}
			return userContext;
		}

		public static string GetKeyValueString(this UserContext userContext)
		{
			if (userContext != null)
			{
				// For key a with value 1 and key b with values 2 and x'y, this gives
				// "a=('1');b=('2','x''y')".
				return string.Join(";",
					userContext.Keys
						.Where(key => !string.IsNullOrEmpty(key))
						.Select(key =>
							string.Format("{0}=({1})",
								key,
								string.Join(",",
									EnumerateValues(userContext, key)
										.Select(value => string.Format("'{0}'", value.Replace("'", "''")))
										.ToArray()))).ToArray());
			}
			return string.Empty;
		}

		public static IDictionary<string, string> ToDictionary(this UserContext userContext)
		{
			// Distinct keeps ToDictionary from throwing on a repeated key. Multiple values are
			// joined with commas, so values 2 and 3 become "2,3".
			return
				userContext == null
					? new Dictionary<string, string>()
					: userContext.Keys
						.Where(key => !string.IsNullOrEmpty(key))
						.Distinct()
						.ToDictionary(key => key, key => string.Join(",", EnumerateValues(userContext, key)));
		}

		/// <summary>
		/// A key with neither a single value nor multiple values yields nothing.
		/// </summary>
		private static IEnumerable<string> EnumerateValues(this UserContext userContext, string key)
		{
			string value = userContext.GetValue(key);
			if (value != null)
				yield return value;
			else
			{
				string[] values = userContext.GetValues(key);
				if (values != null)
				{
					foreach (var v in values)
					{
						yield return v;
					}
				}
			}
		}
	}
}
