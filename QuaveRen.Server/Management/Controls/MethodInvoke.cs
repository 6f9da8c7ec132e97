/*
 * Builds a method call statement on another expression, target.name(args);, building the target
 * first and then each parameter in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.Management.Controls
{
  public class MethodInvoke : ScriptExpression
  {
    private readonly ScriptExpression _target;
    private readonly string _name;
    private readonly List<ScriptExpression> _parameters = new List<ScriptExpression>();

    public MethodInvoke(ScriptExpression target, string name)
    {
      // Both are required because Build always builds the target and puts the name between the dot
      // and the parentheses.
      if (target == null) throw new ArgumentNullException("target");
      if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");

      _target = target;
      _name = name;
    }

    public ScriptExpression Target { get { return _target; } }

    public string Name { get { return _name; } }

    public List<ScriptExpression> Parameters { get { return _parameters; } }

    protected internal override string Build()
    {
      // A target x and method show with no parameters give x.show();.
      return string.Format("{0}.{1}({2});", Target.Build(), Name, string.Join(", ", _parameters.Select(x => x.Build()).ToArray()));
    }
  }

}
