/*
 * Builds a constructor call, new T(a, b), building each parameter in list order and joining them
 * with commas; no parameters give new T().
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.Management.Controls
{
  public class CtorInvoke : ScriptExpression
  {
    private readonly string _type;
    private readonly List<ScriptExpression> _parameters = new List<ScriptExpression>();

    public CtorInvoke(string type)
    {
      // The type name is required, since an empty one would emit new ().
      if (string.IsNullOrEmpty(type)) throw new ArgumentNullException("type");

      _type = type;
    }

    public string Type { get { return _type; } }

    public List<ScriptExpression> Parameters { get { return _parameters; } }

    protected internal override string Build()
    {
      return string.Format("new {0}({1})", Type, string.Join(", ", Parameters.Select(x => x.Build()).ToArray()));
    }
  }

}
