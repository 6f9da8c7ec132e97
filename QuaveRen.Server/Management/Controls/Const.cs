/*
 * Renders a literal as script text: a string-typed value becomes a single-quoted, escaped literal,
 * while any other type, a null Type (as the parameterless constructor leaves it) or a null Value
 * is emitted unchanged.
 */
using System;
using System.Linq;

namespace QuaveRen.Server.Management.Controls
{
  public class Const : ScriptExpression
  {
    public Const()
    {
    }

    public Const(Type type, string value)
    {
      Type = type;
      Value = value;
    }

    public Const(string value): this(typeof(string), value)
    {
    }

    public Type Type { get; set; }

    public string Value { get; set; }

    protected internal override string Build()
    {
      Func<string, string> jsEscape = x => x.Replace(@"\", @"\\").Replace("\n", "\\n").Replace("\r", "\\r");
      if (Type != typeof(string) || Value == null)
        return Value;
      // Backslashes, line breaks and quotes are escaped, so it's becomes 'it\'s'.
      return string.Format(@"'{0}'", !Value.Contains("'") ? jsEscape(Value) : jsEscape(Value).Replace("'", @"\'"));
    }
  }

}
