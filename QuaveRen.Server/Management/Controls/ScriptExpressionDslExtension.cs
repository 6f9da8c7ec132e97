/*
 * Extension methods that chain script expressions fluently: a control becomes a bare identifier
 * that can be invoked, returned or wrapped as a function body.
 */
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Management.Controls
{
  internal static class ScriptExpressionDslExtension
  {
    public static Const ToExpression(this ClientControl value)
    {
      // The constant has no type, so Build emits the instance name bare, as an identifier, not
      // quoted.
      return new Const{ Value = value.InstanceName };
    }

    public static MethodInvoke Invoke(this ScriptExpression value, string name, params ScriptExpression[] parameters)
    {
      var ret = new MethodInvoke(value, name);
      ret.Parameters.AddRange(parameters);
      return ret;
    }

    public static Return Return(this ScriptExpression value)
    {
      return new Return(value);
    }

    /// <summary>
    /// The expression is the only body statement, and null or no names leave the arguments empty;
    /// x.Invoke("show").Function() gives function () {x.show();}.
    /// </summary>
    public static Func Function(this ScriptExpression value, params string[] parameters)
    {
      var ret = new Func();
      if (parameters != null && parameters.Length > 0)
        ret.Arguments.AddRange(parameters);

      ret.Body.Add(value);

      return ret;
    }
  }

}
