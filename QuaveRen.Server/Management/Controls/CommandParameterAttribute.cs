/*
 * Renames a command parameter or return value for the client, and can mark it as a group that
 * gathers every argument having its name as a prefix. The parameterless form leaves Name null, so
 * the parameter's own name is used; the named forms reject null or empty names.
 */
using System;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Applied for input or output parameters of <see cref="CommandAttribute"/> marked methods
    /// </summary>
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public sealed class CommandParameterAttribute : Attribute
	{
		private readonly string _name;
		private readonly bool _isGroup;

		public CommandParameterAttribute()
		{}
		
		public CommandParameterAttribute(string name)
		{
			if(String.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
			_name = name;
		}

		public CommandParameterAttribute(string name, bool isGroup)
			: this(name)
		{
			_isGroup = isGroup;
		}
		
		public string Name {get{return _name;}}
		public bool IsGroup { get { return _isGroup; } }
	}
}
