using System;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Serves to attach the embedded script to control.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ScriptAttribute 
        : Attribute
    {
        /// <summary>
        /// Returns new instance of the <see cref="ScriptAttribute"/> class.
        /// </summary>
        /// <param name="script">The embedded script name.</param>
        public ScriptAttribute(string script)
        {
            this.Script = script;
        }

        /// <summary>
        /// Returns new instance of the <see cref="ScriptAttribute"/> class.
        /// </summary>
        /// <param name="type">The control type to use with script.</param>
        /// <param name="script">The embedded script name.</param>
        public ScriptAttribute(Type type, string script)
        {
            this.ControlType = type;
            this.Script = script;
        }


        /// <summary>
        /// Gets the control type to use with script.
        /// </summary>
        public Type ControlType
        {
            get; private set;
        }

        /// <summary>
        /// Gets the embedded script name.
        /// </summary>
        public string Script
        {
            get; private set;
        }
    }
}
