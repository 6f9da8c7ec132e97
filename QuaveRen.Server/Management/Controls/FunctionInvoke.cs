/*
 * Builds a call to a named script function as a statement, name(args);, building each parameter in
 * list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.Management.Controls
{
  public class FunctionInvoke : ScriptExpression
  {
    private readonly string _name;
    private readonly List<ScriptExpression> _parameters = new List<ScriptExpression>();

    public FunctionInvoke(string name)
    {
      if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");

      _name = name;
    }

    public string Name { get { return _name; } }

    public List<ScriptExpression> Parameters { get { return _parameters; } }

    protected internal override string Build()
    {
      // The trailing semicolon is part of the output, so name f with parameters 1 and 'a' gives
      // f(1, 'a');.
      return string.Format("{0}({1});", Name, string.Join(", ", _parameters.Select(x => x.Build()).ToArray()));
    }
  }

}
