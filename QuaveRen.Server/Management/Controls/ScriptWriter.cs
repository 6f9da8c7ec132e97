/*
 * Turns a script expression into text by calling its Build method.
 */
namespace QuaveRen.Server.Management.Controls
{
    public class ScriptWriter
    {
        public string Write(ScriptExpression expression)
        {
            return expression.Build();
        }
    }
}
