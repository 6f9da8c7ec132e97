/*
 * Turns a callback request into a call to a method marked with CommandAttribute on the concrete
 * control. At construction, reflection collects the marked methods declared on the runtime type
 * into descriptors keyed by lowercased name. DoCallbackAction looks the command up, converts the
 * string arguments to the method's parameter types and invokes it. It returns the out parameters
 * and the return value as named success values.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Management.Controls.CallbackContract;

namespace QuaveRen.Server.Management.Controls
{
    public abstract class CommandBasedCallbackableControl : CallbackableControl
    {
        /// <summary>
        /// Keys are lowercased command names, so lookup ignores case; two methods whose names
        /// differ only by case make Add throw in the constructor.
        /// </summary>
        private readonly Dictionary<string, CommandDescriptor> _commandDescriptors;

        protected CommandBasedCallbackableControl()
        {
            _commandDescriptors = new Dictionary<string, CommandDescriptor>();
            BuildCommandDescriptors();
        }

        private void BuildCommandDescriptors()
        {
            Func<MethodInfo, CommandAttribute> filter = mi => (CommandAttribute) Attribute.GetCustomAttribute(mi, typeof (CommandAttribute));
            // DeclaredOnly limits the search to methods declared on the runtime type itself, not
            // on its base classes.
            const BindingFlags bindingFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

            var commandDescriptors = from mi in GetType().GetMethods(bindingFlags)
                                     from attr in new[] {filter(mi)}
                                     where attr != null
                                     let cmd = new {Method = mi, Attr = attr}
                                     select new CommandDescriptor(cmd.Method, cmd.Attr);

            foreach (var cd in commandDescriptors)
            {
                _commandDescriptors.Add(cd.Name.ToLower(), cd);
            }
        }

        internal CommandDescriptor[] CommandDescriptors
        {
            get { return _commandDescriptors.Values.ToArray(); }
        }

        internal sealed override SuccessCallbackData DoCallbackAction(CallbackRequest request)
        {
            var command = ResolveCommand(request.CommandName);
            var parameters = ProcessInputParameters(command, request.CommandArgs);
            var commandResult = Invoke(command, parameters);
            var result = new SuccessCallbackData
                             {
                                 Values = new Dictionary<string, object>(commandResult)
                             };
            return result;
        }

        #region Core

        protected override void RenderScript()
        {
            base.RenderScript();

            // Emits this control's client properties to the page script.
            ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
        }

        private IDictionary<string, object> Invoke(CommandDescriptor command, IDictionary<string, object> parameters)
        {
            // parameters order is important because reflection invoke needs positional array rather than named arguments dictionary
            var inParams = new List<object>();
            // Stops at the return-value slot; parameters not marked as input, and inputs without a
            // converted value, are passed as null.
            foreach (var x in command.Parameters)
            {
                if (x.IsRetVal)
                    break;

                var param = x.IsIn && parameters.ContainsKey(x.Name) ? parameters[x.Name] : null;
                inParams.Add(param);
            }

            // Methods with no parameters get a null argument array.
            var inParemetersArray = inParams.Count > 0 ? inParams.ToArray() : null;

            try
            {
                var returned = command.Method.Invoke(this, inParemetersArray);

                var results = new Dictionary<string, object>();
                // Positions in the argument array match command.Parameters up to the return slot,
                // so an out parameter at index 1 is read from slot 1 after the call; the return
                // slot takes the method's return value.
                for (var i = 0; i < command.Parameters.Count; i++)
                {
                    var cpd = command.Parameters[i];
                    if (cpd.IsOut)
                        results.Add(cpd.Name, cpd.IsRetVal ? returned : inParemetersArray[i]);
                }

                return results;
            }
            catch (TargetInvocationException ex)
            {
                DiagContext.Global.TraceInformation("Command '{0}' failed with exception: {1}", command.Name, ex);
                // Rethrows the method's own exception so the base class reports its message rather
                // than the reflection wrapper's.
                throw ex.InnerException;
            }

        }

        private CommandDescriptor ResolveCommand(string commandName)
        {
            // Unknown names, in any letter case, end in InvalidOperationException, which the base
            // class turns into a fail result.
            var key = commandName.ToLower();
            if (!_commandDescriptors.ContainsKey(key))
                throw new InvalidOperationException("Unknown command received.");

            return _commandDescriptors[key];
        }

        private static IDictionary<string, object> ProcessInputParameters(CommandDescriptor command, IDictionary<string, string> args)
        {
            var result = new Dictionary<string, object>();

            foreach (var param in command.Parameters)
            {
                if (!param.IsIn)
                    continue;

                // A group parameter gathers every argument whose key starts with its name, with
                // the prefix stripped and values left as strings: for parameter filter, argument
                // filterName=x becomes Name=x in the group dictionary.
                if (param.IsGroup)
                {
                    var groupParam = new Dictionary<string, object>();
                    foreach (var arg in args)
                    {
                        if (arg.Key.StartsWith(param.Name))
                        {
                            groupParam.Add(arg.Key.Substring(param.Name.Length), arg.Value);
                        }
                    }
                    result.Add(param.Name, groupParam);
                }
                else
                {
                    if (!args.ContainsKey(param.Name))
                    {
                        // A missing optional parameter is left out here, and Invoke later passes
                        // it as null.
                        if (!param.IsOptional)
                            throw new InvalidOperationException("Expected parameter '" + param.Name + "' was not found.");
                        continue;
                    }

                    try
                    {
                        result.Add(param.Name, ConvertTo(args[param.Name], param.Type));
                    }
                    catch (InvalidCastException invalidCast)
                    {
                        throw new InvalidOperationException("Parameter '" + param.Name + "' is not valid.", invalidCast);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Null stays null, a Guid is parsed, other non-primitive types are read from JSON, and the
        /// rest go through Convert.ChangeType, so "42" for an int parameter yields 42.
        /// </summary>
        private static object ConvertTo(string value, Type type)
        {
            if (value == null)
            {
                return null;
            }
            if (type == typeof (Guid))
            {
                return new Guid(value);
            }

            var typeCode = Type.GetTypeCode(type);
            if (typeCode == TypeCode.Object)
            {
                return value.ConvertFromJson(type);
            }

            return Convert.ChangeType(value, type);
        }

        #endregion
    }
}
