/*
 * Describes one command method: its client-visible name, which is the attribute's name or else the
 * method name, and its parameters. Parameters are built on first use and cached. They list the
 * method's parameters in declaration order, followed by the return value when the method is not
 * void.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace QuaveRen.Server.Management.Controls
{
	internal class CommandDescriptor
	{
		private readonly MethodInfo _method;
		private readonly CommandAttribute _attribute;
		private List<CommandParameterDescriptor> _parameters;

		public CommandDescriptor(MethodInfo method, CommandAttribute attribute)
		{
			if (method == null) throw new ArgumentNullException("method");
			if (attribute == null) throw new ArgumentNullException("attribute");
			_method = method;
			_attribute = attribute;
		}

		internal MethodInfo Method { get { return _method; } }
		public string Name { get { return _attribute.Name ?? _method.Name; } }
		public List<CommandParameterDescriptor> Parameters { get { return _parameters ?? (_parameters = ResolveParameters()); } }

		private List<CommandParameterDescriptor> ResolveParameters()
		{
			Func<ParameterInfo, CommandParameterAttribute> filter =
				pi => (pi.GetCustomAttribute(typeof (CommandParameterAttribute)) ?? new CommandParameterAttribute()) as CommandParameterAttribute;
			// Invoke relies on the return value coming last. A parameter without
			// CommandParameterAttribute gets an empty one, so its name falls back to the
			// parameter's own name.
			var list = (from pi in _method.GetParameters().Concat(_method.ReturnType != typeof(void) ? new[] { _method.ReturnParameter } : new ParameterInfo[0])
						let attr = filter(pi)
						select new CommandParameterDescriptor(pi, attr, _method.ReturnParameter == pi)).ToList();
			return list;
		}
	}
}
