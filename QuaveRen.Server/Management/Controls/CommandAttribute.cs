using System;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Marks the method as method that can be called from client script
    /// Can be used only for methods of <see cref="CommandBasedCallbackableControl"/>
    /// </summary>
	[AttributeUsage (AttributeTargets.Method)]
	public sealed class CommandAttribute : Attribute
	{
		private readonly string _name;
		/// <summary>
		/// With no name given, the method name is used. Names are matched case-insensitively.
		/// </summary>
		public CommandAttribute()
		{ }
		/// <summary>
		/// A null or empty name is rejected. Use the parameterless constructor to take the method
		/// name.
		/// </summary>
		public CommandAttribute(string name)
		{
			if (String.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");
			_name = name;
		}
        /// <summary>
        /// Name of method. If no name is specified name of class method is used.
        /// </summary>
		public string Name { get { return _name; } }
	}
}
