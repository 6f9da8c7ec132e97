/*
 * Registers client-side JavaScript for management web controls through ASP.NET's
 * ClientScriptManager. RegisterControl and RegisterCallbackableControl first register the shared
 * scripts, then the control's own script. Script files are added as includes served from
 * GetResource.axd. Other blocks are generated by reflection: enums and static types marked with
 * ClientStaticObjectAttribute become JavaScript object literals, and the js_-prefixed string
 * properties of SR become a localized SR object. Generated text is cached for the process
 * lifetime, per type in one dictionary and per UI culture in another.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using QuaveRen.Server.Management.Controls;
using QuaveRen.Server.Management.Resources;

internal static partial class WebResourceHelper
{
  #region Fields

  /// <summary>
  /// Filled at most once per type inside RegisterReflectingType's lock; a plain Dictionary is
  /// enough only because every access goes through that lock.
  /// </summary>
  private static readonly Dictionary<Type, string> _reflectedScripts = new Dictionary<Type, string>();
  /// <summary>
  /// Keyed by the current UI culture so each language gets its own SR script; a concurrent
  /// dictionary lets requests read without locking.
  /// </summary>
  private static readonly ConcurrentDictionary<CultureInfo, string> ResourceScriptsCache = new ConcurrentDictionary<CultureInfo, string>();

  #endregion

  #region Methods

  #region Public methods

  /// <summary>
  /// Runs on every control registration; repeated calls cost little because ClientScriptManager
  /// keeps only the first registration for a given type and key.
  /// </summary>
  private static void RegisterCommonScripts(ClientScriptManager clientScript)
  {
    RegisterResourcesScript(clientScript);
    RegisterScript(typeof(CoreKey), clientScript, "QuaveRen.Server.Management.Resources.Scripts.Core.js");
    RegisterReflectingType(typeof(StatusListenerState), clientScript);
    RegisterReflectingType(typeof(MessageType), clientScript);
    RegisterScript(typeof(IStatusListener), clientScript, "QuaveRen.Server.Management.Resources.Scripts.IStatusListener.js");
  }

  private static void RegisterCallbackScript(ClientScriptManager clientScript)
  {
    RegisterScript(typeof(CallbackableKey), clientScript, "QuaveRen.Server.Management.Resources.Scripts.Callbackable.js");
    RegisterReflectingType(typeof(CallbackContract.CallbackStatus), clientScript);
  }

  /// <summary>
  /// The include key is the script name under the given type, so the same file registered under two
  /// types becomes two includes; e.g. "X.js" gives src "GetResource.axd?script=X.js".
  /// </summary>
  public static void RegisterScript(Type type, ClientScriptManager clientScript, string script)
  {
    if (clientScript.IsClientScriptIncludeRegistered(type, script)) return;
    var src = string.Format("GetResource.axd?script={0}", script);
    clientScript.RegisterClientScriptInclude(type, script, src);
  }

  /// <summary>
  /// Same as RegisterControl, but Callbackable.js and the CallbackStatus enum are added between the
  /// common scripts and the control's own script.
  /// </summary>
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
    if (type == null) throw new ArgumentNullException("type");
    if (clientScript == null) throw new ArgumentNullException("clientScript");
    // Built scripts are cached per type for the process lifetime; access to the dictionary is
    // serialized by a lock.
    string reflected;
    // The check and the Add share one lock; without it, two requests could both miss and the
    // second Dictionary.Add would throw. If building throws, nothing is cached and the next call
    // tries again.
    lock (_reflectedScripts)
    {
      if (!_reflectedScripts.ContainsKey(type))
        _reflectedScripts.Add(type, BuildReflectedScript(type));
      reflected = _reflectedScripts[type];
    }
    // Keyed by the type's full name; the final true makes ASP.NET wrap the text in script tags.
    clientScript.RegisterClientScriptBlock(type, type.FullName, reflected, true);
  }

  #endregion

  #region Private methods

  /// <summary>
  /// Joins the attribute's Namespace and Name, e.g. Namespace "A.B" and Name "C" give "A.B.C";
  /// throws ArgumentException when the attribute is absent.
  /// </summary>
  public static string GetReflectingTypeClientName(Type type)
  {
    if (type == null) throw new ArgumentNullException("type");
    if (!Attribute.IsDefined(type, typeof(ClientStaticObjectAttribute)))
      throw new ArgumentException("The type should be marked with ClientStaticObjectAttribute.", "type");

    var a = (ClientStaticObjectAttribute)Attribute.GetCustomAttribute(type, typeof(ClientStaticObjectAttribute));
    return string.Format("{0}.{1}", a.Namespace, a.Name);
  }

  /// <summary>
  /// Emits a namespace declaration and then an assignment of an object literal to the client name
  /// returned by GetReflectingTypeClientName.
  /// </summary>
  private static string BuildReflectedScript(Type type)
  {
    if (type == null) throw new ArgumentNullException("type");
    if (!Attribute.IsDefined(type, typeof(ClientStaticObjectAttribute)))
      throw new ArgumentException("The type should be marked with ClientStaticObjectAttribute.", "type");

    var a = (ClientStaticObjectAttribute)Attribute.GetCustomAttribute(type, typeof(ClientStaticObjectAttribute));
    var script = new StringBuilder();
    script.AppendFormat("SideWinder.namespace('{0}');", a.Namespace);
    script.AppendLine();
    script.AppendFormat("{0} = {{", GetReflectingTypeClientName(type));
    script.AppendLine();
    if (type.IsEnum)
    {
      var functionScript = new StringBuilder();
      functionScript.AppendLine("\tcontains: function(value) {");
      functionScript.AppendLine("\t\tif (typeof value != 'number'" +
        ") throw 'WrongArgument: \"value\" - number expected.';");
      functionScript.Append("\t\treturn ");
      foreach (var val in Enum.GetValues(type))
      {
        // Unboxing with (int) requires the enum's underlying type to be int.
        var intVal = (int)val;
        script.AppendFormat("\t'{0}': {1},", val, intVal);
        script.AppendLine();
        // For members Red = 0 and Blue = 2, this builds "(value == 0)||(value == 2)||". Step 534
        // trims the trailing "||", so contains returns true only for a declared value.
        functionScript.AppendFormat("(value == {0})||", intVal);
      }
      functionScript.Length -= 2;
      functionScript.AppendLine(";");
      functionScript.AppendLine("\t}");
      script.Append(functionScript);
    }
    else
    {
      // Declared as null first so the anonymous delegate can call itself for nested types.
      Func<Type, string, string> buildWithNested = null;
      buildWithNested =
        delegate(Type tp, string indent)
        {
          var tpScript = new StringBuilder();
          foreach (var fieldInfo in tp.GetFields(BindingFlags.Static | BindingFlags.Public))
          {
            tpScript.AppendLine();
            tpScript.Append(indent);
            // Each public static field becomes a quoted name and quoted value; nested types
            // recurse one tab deeper as Name: { ... }.
            tpScript.AppendFormat("'{0}': '{1}',", fieldInfo.Name, fieldInfo.GetValue(null));
          }
          foreach (var nested in tp.GetNestedTypes())
          {
            tpScript.AppendLine();
            tpScript.Append(indent);
            tpScript.AppendFormat("{0}: {{ {1} }},", nested.Name, buildWithNested(nested, indent + "\t"));
          }
          // Removes the trailing comma left by the last field or nested entry.
          tpScript.Length -= 1;
          return tpScript.ToString();
        };

      script.Append(buildWithNested(type, "\t"));
    }
    script.AppendLine("}");
    return script.ToString();
  }

  private static void RegisterResourcesScript(ClientScriptManager clientScript)
  {
    var type = typeof(SR);
    // Checked before building so an already registered page skips the reflection and the cache
    // lookup entirely.
    if (clientScript.IsClientScriptBlockRegistered(type, "QuaveRen.Server.Management.Resources.Scripts.SR.js")) return;
    string script = BuildResourcesScript();
    clientScript.RegisterClientScriptBlock(type, "QuaveRen.Server.Management.Resources.Scripts.SR.js", script, true);
  }

  /// <summary>
  /// Takes the non-public static string properties of SR whose names start with js_ in any case and
  /// strips that prefix, so js_Save becomes key Save. A null value becomes an empty string. Each
  /// key maps to a function that returns its text, and the whole object is assigned to var SR.
  /// </summary>
  private static string BuildResourcesScript()
  {
    string script;
    var currentCulture = CultureInfo.CurrentUICulture;
    if (ResourceScriptsCache.TryGetValue(currentCulture, out script))
    {
      return script;
    }
    var type = typeof(SR);
    var resources = (from property in type.GetProperties(BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic)
                     where property.PropertyType == typeof(string)
                           && property.Name.StartsWith("js_", StringComparison.OrdinalIgnoreCase)
                     select new {property, name = property.Name.Substring(3)}
                     into a
                     select new
                              {
                                a.name,
                                value = (a.property.GetValue(null, null) as string) ?? string.Empty
                              }
                     into n
                     select new KeyValuePair<string, string>(n.name, n.value)).ToList();
    var obj = Obj.Create(resources,
                         x => x.Key,
                         x =>
                         new Const(x.Value).Return().Function());
    var varScript = new Var("SR") {Initializer = obj};
    script = varScript.Build();

    // Concurrent builders for the same culture both overwrite the entry, and the last writer's
    // script is kept.
    ResourceScriptsCache.AddOrUpdate(currentCulture, script, (info, s) => script);
    return script;
  }

  #endregion

  #endregion
}
