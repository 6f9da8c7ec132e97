/*
 * Formats name/value pairs into a JavaScript-style object literal string.
 */
namespace QuaveRen.Server.Management.Controls
{
  using System.Collections.Generic;
  using System.Linq;

  internal static class ParameterBuilder
  {
    public const string VariableFormat = "{0}: {1}";
    public const string StringFormat = "{0}: '{1}'";

    /// <summary>
    /// Each parameter's own Format places its name and value. For example, a with 1 under
    /// VariableFormat and b with x under StringFormat give "{ a: 1, b: 'x' }", and no parameters
    /// give "{  }".
    /// </summary>
    public static string Build(IEnumerable<Parameter> parameters)
    {
      return string.Format("{{ {0} }}", string.Join(", ",
                                                     parameters.Select(x => string.Format(x.Format, x.Name, x.Value))
                                                               .ToArray())
                             );
    }

    public struct Parameter
    {
      public string Format;
      public string Name;
      public string Value;
    }
  }
}
