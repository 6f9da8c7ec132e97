/*
 * Wraps another expression in a return statement; Result must be set before Build, which builds
 * it.
 */
namespace QuaveRen.Server.Management.Controls
{
  public sealed class Return: ScriptExpression
  {
    public Return(ScriptExpression result)
    {
      Result = result;
    }

    public ScriptExpression Result { get; set; }

    protected internal override string Build()
    {
      return string.Format("return {0};", Result.Build());
    }
  }
}
