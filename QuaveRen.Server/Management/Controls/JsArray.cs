/*
 * Builds a script array literal from its elements in order: two elements give [a, b], and an empty
 * array gives [].
 */
using System;
using System.Linq;

namespace QuaveRen.Server.Management.Controls
{
  internal class JsArray : ScriptExpression
  {
    private readonly ScriptExpression[] _values;

    public JsArray(ScriptExpression[] values)
    {
      if (values == null) throw new ArgumentNullException("values");

      _values = values;
    }

    protected internal override string Build()
    {
      return string.Format("[{0}]", string.Join(", ", _values.Select(x => x.Build()).ToArray()));
    }
  }

}
