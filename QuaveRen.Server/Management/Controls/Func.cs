/*
 * Builds an anonymous script function, joining argument names with commas and building the body
 * expressions, joined with semicolons, inside braces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.Management.Controls
{
  public class Func: ScriptExpression
  {
    private readonly List<string> _arguments = new List<string>();
    private readonly List<ScriptExpression> _body = new List<ScriptExpression>();    

    public List<string> Arguments { get { return _arguments; } }

    public List<ScriptExpression> Body { get { return _body; } }

    protected internal override string Build()
    {
      // Arguments a and b with a body of one Return of x give function (a, b) {return x;}.
      return string.Format("function ({0}) {{{1}}}", string.Join(", ", _arguments.ToArray()), string.Join("; ", _body.Select(x => x.Build()).ToArray()));
    }
  }

}
