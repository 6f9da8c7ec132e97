/*
 * Dispatches client callbacks to methods of the derived control that are marked with
 * CommandAttribute. The constructor indexes those methods by lower-cased command name.
 * DoCallbackAction looks up the requested command, converts its string arguments to the method's
 * parameter types and invokes it by reflection. It then returns the out, ref and return values
 * keyed by name. RenderScript also pushes ClientProperty-marked values to the client object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Management.Controls.CallbackContract;

namespace QuaveRen.Server.Management.Controls
{
	/// <summary>
	/// Server control that responds on callback events initiated by JS object from client via
	/// exposed methods.
	/// </summary>
	public abstract class CommandBasedCallbackableControl : CallbackableControl
	{
		/// <summary>
		/// Keys are lower-cased command names, and ResolveCommand lower-cases incoming names too,
		/// so lookups from the client ignore case.
		/// </summary>
		private readonly Dictionary<string, CommandDescriptor> _commandDescriptors;

		protected CommandBasedCallbackableControl()
		{
			_commandDescriptors = new Dictionary<string, CommandDescriptor>();
			BuildCommandDescriptors();
		}

		private void BuildCommandDescriptors()
		{
			var type = GetType();
			// DeclaredOnly limits the scan to methods declared on the runtime type itself;
			// commands declared on an intermediate base class are not picked up.
			var flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
			Func<MethodInfo, CommandAttribute> filter = mi => mi.GetCustomAttribute(typeof(CommandAttribute)) as CommandAttribute;
			var cmdMethods = type.GetMethods(flags).Select(mi => new { Attr = filter(mi), Method = mi });
			var cmds =
				from cmd in cmdMethods
				where cmd.Attr != null
				select new CommandDescriptor(cmd.Method, cmd.Attr);
			foreach (var cd in cmds)
			{
				// Add throws on a duplicate key, so two commands whose names differ only by case,
				// such as Select and select, make construction fail.
				_commandDescriptors.Add(cd.Name.ToLower(), cd);
			}
		}

		internal CommandDescriptor[] CommandDescriptors { get { return _commandDescriptors.Values.ToArray(); } }

		internal sealed override SuccessCallbackData DoCallbackAction(CallbackRequest request)
		{
			var command = ResolveCommand(request.CommandName);
			var parameters = ProcessInputParameters(command, request.CommandArgs);
			var ret = Invoke(command, parameters);
			
			return new SuccessCallbackData
			{
				Values = new Dictionary<string, object>(ret)
			};
		}

		protected override void RenderScript()
		{
			base.RenderScript();
			ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
		}

		private IDictionary<string, object> Invoke(CommandDescriptor command, IDictionary<string, object> parameters)
		{
			var invokeParams = new List<object>();
			foreach (var param in command.Parameters)
			{
				// The return parameter always comes last in Parameters, so stopping here leaves an
				// argument array that matches the method's own parameter list.
				if (param.IsRetVal) break;
				// Out parameters and inputs the client left out get a null slot; reflection writes
				// out and ref results back into this same array, which the loop below reads.
				var invokeParam = param.IsIn && parameters.ContainsKey(param.Name) ? parameters[param.Name] : null;
				invokeParams.Add(invokeParam);
			}
			var renderParams = invokeParams.Count > 0 ? invokeParams.ToArray() : null;
			try
			{
				var retVal = command.Method.Invoke(this, renderParams);
				var returnValue = new Dictionary<string, object>();
				for (int i = 0; i < command.Parameters.Count; i++)
				{
					var param = command.Parameters[i];
					if (!param.IsOut) continue;
					// Example: ResolveEntity(roleId) returning "42" under the name entityId gives
					// {entityId: "42"}; roleId is skipped because it is input only.
					returnValue.Add(param.Name, param.IsRetVal ? retVal : renderParams[i]);
				}
				return returnValue;
			}
			catch (TargetInvocationException ex)
			{
				// Unwraps the reflection wrapper so callers see the exception that the command
				// itself threw.
				DiagContext.Global.TraceInformation("Command '{0}' failed with exception: {1}", command.Name, ex);
				throw ex.InnerException;
			}
		}

		private CommandDescriptor ResolveCommand(string commandName)
		{
			var methodName = commandName.ToLower();
			if (!_commandDescriptors.ContainsKey(methodName)) {
				throw new InvalidOperationException("Unknown command received.");
			}
			return _commandDescriptors[methodName];
		}

		private static IDictionary<string, object> ProcessInputParameters(CommandDescriptor command, IDictionary<string, string> args)
		{
			var parameters = new Dictionary<string, object>();
			foreach (var parameter in command.Parameters)
			{
				if (!parameter.IsIn) continue;

				// A group takes every argument whose key starts with its name, strips the prefix
				// and leaves the values as strings. For group filter, filterName=x and filterAge=3
				// give {Name: x, Age: 3}.
				if (parameter.IsGroup)
				{
					var groupParams = new Dictionary<string, object>();
					foreach (var arg in args)
					{
						if (arg.Key.StartsWith(parameter.Name))
						{
							groupParams.Add(arg.Key.Substring(parameter.Name.Length), arg.Value);
						}
					}
					parameters.Add(parameter.Name, groupParams);
				}
				else if (!args.ContainsKey(parameter.Name))
				{
					// A missing optional parameter is left out of the result, so Invoke passes
					// null in its place.
					if (!parameter.IsOptional)
						throw new InvalidOperationException(String.Format("Expected parameter '{0}' was not found.", parameter.Name));
				}
				else
				{
					try
					{
						parameters.Add(parameter.Name, ConvertTo(args[parameter.Name], parameter.Type));
					}
					catch (InvalidCastException ex)
					{
						throw new InvalidOperationException(String.Format("Parameter '{0}' is not valid.", parameter.Name), ex);
					}
				}
			}
			return parameters;
		}

		private static object ConvertTo(string value, Type type)
		{
			if (value == null) return null;
			if (type == typeof (Guid)) return new Guid(value);
			// Non-primitive types such as classes and custom structs are read as JSON. Primitives,
			// strings, DateTime and decimal go through IConvertible with no format provider, so
			// "42" to int gives 42.
			if (Type.GetTypeCode(type) == TypeCode.Object)
			{
				return value.ConvertFromJson(type, null);
			}
			return ((IConvertible)value).ToType(type, null);
		}
	}
}
