/*
 * Turns a semicolon-separated connection string into a case-insensitive key/value dictionary, and
 * writes such a dictionary back as key=value pairs joined by semicolons.
 */
namespace QuaveRen.Server.Serialization
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  public static class ConnectionStringUtils
  {
    public const string UserIdKey = "user id";
    public const string PasswordKey = "password";

    public static IDictionary<string, string> Parse(string connectionString)
    {
      if (connectionString == null)
      {
        throw new ArgumentNullException("connectionString");
      }
      var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (var set in connectionString.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
      {
        if (string.IsNullOrEmpty(set) || set.IndexOf('=') == -1)
        {
          continue;
        }
        // Splitting into at most two parts keeps any later '=' in the value, so "a=b=c" gives key
        // "a" and value "b=c".
        var items = set.Split(new[] { '=' }, 2);
        if (items.Length != 2)
        {
          continue;
        }
        // Only the key is lowered and trimmed, so " User Id = x" yields key "user id" and value "
        // x" with its space kept.
        var key = items[0].ToLower().Trim();
        if (string.IsNullOrEmpty(key))
        {
          continue;
        }
        var value = items[1];
        // A repeated key overwrites the earlier one, so the last occurrence wins.
        result[key] = value;
      }
      return result;
    }

    public static string Build(IDictionary<string, string> settings)
    {
      if (settings == null)
      {
        throw new ArgumentNullException("settings");
      }
      return string.Join(";", settings.Select(kvp => string.Format("{0}={1}", kvp.Key, kvp.Value)));
    }
  }
}
