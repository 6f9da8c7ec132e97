/*
 * Registers client scripts for management controls on a page. These are script includes served by
 * resource name, one script block built from string properties, and script objects generated by
 * reflection from types marked with ClientStaticObjectAttribute. Control registration adds the
 * common scripts first, callback controls add the callback script next, and the control's own
 * script comes last. Generated type scripts are built once per type under a lock. The resource
 * script is cached per UI culture and may be built more than once when threads race.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.UI;
using QuaveRen.Server.Management.Controls;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management
{
	static partial class WebResourceHelper
	{
		/// <summary>
		/// Read and written only inside a lock on itself.
		/// </summary>
		private static readonly Dictionary<Type, string> _reflectedScripts = new Dictionary<Type, string>();
		private static readonly ConcurrentDictionary<CultureInfo, string> ResourceScriptsCache = new ConcurrentDictionary<CultureInfo, string>();

		private static void RegisterCommonScripts(ClientScriptManager clientScript)
		{
			RegisterResourcesScript(clientScript);
			RegisterScript(typeof(CoreKey), clientScript, "QuaveRen.Server.Management.Resources.Scripts.Core.js");
			RegisterReflectingType(typeof(StatusListenerState), clientScript);
			RegisterReflectingType(typeof(MessageType), clientScript);
			RegisterScript(typeof(Controls.IStatusListener), clientScript, "QuaveRen.Server.Management.Resources.Scripts.IStatusListener.js");
		}

		private static void RegisterCallbackScript(ClientScriptManager clientScript)
		{
			RegisterScript(typeof(CallbackableKey), clientScript, "QuaveRen.Server.Management.Resources.Scripts.Callbackable.js");
			RegisterReflectingType(typeof(Controls.CallbackContract.CallbackStatus), clientScript);
		}

		public static void RegisterScript(Type type, ClientScriptManager clientScript, string script)
		{
			if (clientScript.IsClientScriptIncludeRegistered(type, script)) return;
			// The resource name goes into the query string as is, e.g.
			// "GetResource.axd?script=QuaveRen.Server.Management.Resources.Scripts.Core.js".
			var url = string.Format("GetResource.axd?script={0}", script);
			clientScript.RegisterClientScriptInclude(type, script, url);
		}

		public static void RegisterCallbackableControl(Type type, ClientScriptManager clientScript, string scriptName)
		{
			RegisterCommonScripts(clientScript);
			RegisterCallbackScript(clientScript);
			RegisterScript(type, clientScript, scriptName);
		}

		public static void RegisterControl(Type type, ClientScriptManager clientScript, string scriptName)
		{
			RegisterCommonScripts(clientScript);
			RegisterScript(type, clientScript, scriptName);
		}

		public static void RegisterReflectingType(Type type, ClientScriptManager clientScript)
		{
			if (type == null)
				throw new ArgumentNullException("type");
			if (clientScript == null)
				throw new ArgumentNullException("clientScript");

			string reflected;
			lock (_reflectedScripts)
			{
				if (!_reflectedScripts.TryGetValue(type, out reflected))
				{
					reflected = BuildReflectedScript(type);
					_reflectedScripts.Add(type, reflected);
				}
			}
			// Runs on every call; the page keeps one block per type and key, so a repeat is not
			// added twice.
			clientScript.RegisterClientScriptBlock(type, type.FullName, reflected, true);
		}

		public static string GetReflectingTypeClientName(Type type)
		{
			if (type == null)
				throw new ArgumentNullException("type");
			// Gives the name the generated script assigns; for example, Namespace "App.Ui" with
			// Name "State" gives "App.Ui.State".
			if (!Attribute.IsDefined(type, typeof(ClientStaticObjectAttribute)))
			{
				throw new ArgumentException("The type should be marked with ClientStaticObjectAttribute.", "type");
			}
			var attribute = (ClientStaticObjectAttribute)Attribute.GetCustomAttribute(type, typeof(ClientStaticObjectAttribute));
			return string.Format("{0}.{1}", attribute.Namespace, attribute.Name);
		}

		private static string BuildReflectedScript(Type type)
		{
			if (type == null)
				throw new ArgumentNullException("type");
			if (!Attribute.IsDefined(type, typeof(ClientStaticObjectAttribute)))
			{
				throw new ArgumentException("The type should be marked with ClientStaticObjectAttribute.", "type");
			}
			var attribute = (ClientStaticObjectAttribute)Attribute.GetCustomAttribute(type, typeof(ClientStaticObjectAttribute));
			var result = new StringBuilder();
			result.AppendFormat("SideWinder.namespace('{0}');", attribute.Namespace);
			result.AppendLine();
			result.AppendFormat("{0} = {{", GetReflectingTypeClientName(type));
			result.AppendLine();

			// For an enum with A = 0 and B = 1, the object gets "'A': 0," and "'B': 1," plus a
			// contains function returning (value == 0)||(value == 1). Each entry's trailing comma
			// separates it from contains, and Length -= 2 drops the final "||".
			if (type.IsEnum)
			{
				var contains = new StringBuilder();
				contains.AppendLine("\tcontains: function(value) {");
				contains.AppendLine("\t\tif (typeof value != 'number') throw 'WrongArgument: \"value\" - number expected.';");
				contains.Append("\t\treturn ");
				foreach (var value in Enum.GetValues(type))
				{
					// Each value is unboxed as int, so the enum's values must unbox as int.
					var intValue = (int)value;
					result.AppendFormat("\t'{0}': {1},", value, intValue);
					result.AppendLine();
					contains.AppendFormat("(value == {0})||", intValue);
				}
				contains.Length -= 2;
				contains.AppendLine(";");
				contains.AppendLine("\t}");
				result.Append(contains);
			}
			else
			{
				// Public static fields become quoted name and value pairs, and nested types become
				// nested objects with one more tab of indent; the variable is declared first so
				// the lambda can call itself.
				Func<Type, string, string> buildWithNested = null;
				buildWithNested = new Func<Type, string, string>((tp, indent) =>
				{
					var res = new StringBuilder();
					foreach (FieldInfo fieldInfo in tp.GetFields(BindingFlags.Static | BindingFlags.Public))
					{
						res.AppendLine();
						res.Append(indent);
						res.AppendFormat("'{0}': '{1}',", fieldInfo.Name, fieldInfo.GetValue(null));
					}
					foreach (var nested in tp.GetNestedTypes())
					{
						res.AppendLine();
						res.Append(indent);
						res.AppendFormat("{0}: {{ {1} }},", nested.Name, buildWithNested(nested, indent + "\t"));
					}
					// Drops the last character, the trailing comma of the final field or nested
					// object.
					res.Length--;
					return res.ToString();
				});
				result.Append(buildWithNested(type, "\t"));
			}
			result.AppendLine("}");
			return result.ToString();
		}

		private static void RegisterResourcesScript(ClientScriptManager clientScript)
		{
			var resourcesType = typeof(SR);
			// Registered once per page under a fixed key, so a later call on the same page is
			// skipped before any build.
			if (clientScript.IsClientScriptBlockRegistered(resourcesType, "QuaveRen.Server.Management.Resources.Scripts.SR.js"))
				return;

			var script = BuildResourcesScript();
			clientScript.RegisterClientScriptBlock(resourcesType, "QuaveRen.Server.Management.Resources.Scripts.SR.js", script, true);
		}

		private static string BuildResourcesScript()
		{
			string script;
			var culture = CultureInfo.CurrentUICulture;
			if (ResourceScriptsCache.TryGetValue(culture, out script))
				return script;

			// Takes the static non-public string properties of SR whose names start with "js_" in
			// any case and strips that prefix, so "js_Title" becomes "Title". Each value is read
			// with null turned into an empty string, and each name becomes a member whose value is
			// Return over the constant, made into a Function.
			var rootInitializer = Obj.Create(typeof(SR).GetProperties(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.GetProperty)
				.Where(property => property.PropertyType == typeof(string) && property.Name.StartsWith("js_", StringComparison.OrdinalIgnoreCase))
				.Select(property => new
				{
					property,
					name = property.Name.Substring(3)
				}).Select(a => new
				{
					a.property,
					a.name,
					value = a.property.GetValue(null, null) as string ?? string.Empty
				}).Select(a => new KeyValuePair<string, string>(a.name, a.value)).ToList(),
				x => x.Key,
				x => ScriptExpressionDslExtension.Return(new Const(x.Value)).Function());
			var srVar = new Var("SR") { Initializer = rootInitializer };
			script = srVar.Build();
			// Keyed by CurrentUICulture; if two requests build the same culture at once, the last
			// script stored wins.
			ResourceScriptsCache.AddOrUpdate(culture, script, (info, s) => script);
			return script;
		}
	}
}
