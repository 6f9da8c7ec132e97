/*
 * Answers type, name and direction questions about one command parameter from its ParameterInfo
 * and attribute; ProcessInputParameters and Invoke use these to build arguments and collect
 * results.
 */
using System;
using System.Reflection;

namespace QuaveRen.Server.Management.Controls
{
	internal class CommandParameterDescriptor
	{
		private readonly ParameterInfo _parameter;
		private readonly CommandParameterAttribute _attribute;
		private readonly bool _retval;

		public CommandParameterDescriptor(ParameterInfo parameter, CommandParameterAttribute attribute, bool retval)
		{
			if (parameter == null) throw new ArgumentNullException("parameter");
			if (attribute == null) throw new ArgumentNullException("attribute");
			_parameter = parameter;
			_attribute = attribute;
			_retval = retval;
		}

		public CommandParameterDescriptor(ParameterInfo parameter, CommandParameterAttribute attribute)
			: this(parameter, attribute, false)
		{}

		/// <summary>
		/// ref and out types are unwrapped to their element type, so out int reports int.
		/// </summary>
		public Type Type { get { return _parameter.ParameterType.IsByRef ? _parameter.ParameterType.GetElementType() : _parameter.ParameterType; } }
		public string Name { get { return _attribute.Name ?? _parameter.Name; } }
		/// <summary>
		/// Ordinary and ref parameters count as input; out parameters do not, and the return value
		/// is excluded through its negative position.
		/// </summary>
		public bool IsIn { get { return _parameter.IsIn || (!_parameter.IsOut && !_parameter.IsRetval && _parameter.Position >= 0); } }
		/// <summary>
		/// A ref parameter is both input and output because of IsByRef, and the return value counts
		/// as output through its negative position.
		/// </summary>
		public bool IsOut { get { return _parameter.IsOut || _parameter.IsRetval || _parameter.Position < 0 || _parameter.ParameterType.IsByRef; } }
		public bool IsRetVal { get { return _retval || _parameter.IsRetval; } }
		public bool IsOptional { get { return _parameter.IsOptional; } }
		public bool IsGroup { get { return _attribute.IsGroup; } }
	}
}
