/*
 * Emits a JavaScript var declaration, appending the Initializer's built text when one is set and
 * ending with a semicolon and a line break.
 */
using System;
using System.Text;

namespace QuaveRen.Server.Management.Controls
{
    public class Var
        : ScriptExpression
    {
        private readonly string _name;

        public Var(string name)
        {
            // Empty names are rejected as well as null ones, both with ArgumentNullException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            _name = name;
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public ScriptExpression Initializer
        {
            get;
            set;
        }

        protected internal override string Build()
        {
            var builder = new StringBuilder("var ");

            builder.Append(_name);
            if (Initializer != null)
            {
                builder.AppendFormat(" = {0}", Initializer.Build());
            }
            // For name x and an initializer that builds to 5, the result is "var x = 5;" followed
            // by Environment.NewLine.
            builder.AppendLine(";");

            return builder.ToString();
        }
    }
}
