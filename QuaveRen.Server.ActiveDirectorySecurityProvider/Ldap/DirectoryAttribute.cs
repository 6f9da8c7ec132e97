/*
 * Holds one attribute from a search result: its name and each value both as raw signed bytes and
 * as a string; Count and ToString use only the string values.
 */
namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
  internal sealed class DirectoryAttribute
  {
    public DirectoryAttribute(string name, sbyte[][] values, string[] stringValues)
    {
      Name = name;
      Values = values;
      StringValues = stringValues;
    }

    public string Name { get; set; }
    public sbyte[][] Values { get; private set; }
    public string[] StringValues { get; private set; }
    public int Count { get { return StringValues.Length; } }

    public override string ToString()
    {
      return string.Format("{{{0}:{1}}}", Name, string.Join(";", StringValues));
    }
  }
}
