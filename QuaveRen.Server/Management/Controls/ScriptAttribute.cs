using System;

namespace QuaveRen.Server.Management.Controls
{
  /// <summary>
  /// The attribute used to attach client script to the control.
  /// The link to script resource can be specified with it.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class ScriptAttribute : Attribute
  {
    /// <summary>
    /// With this overload, ControlType stays null.
    /// </summary>
    public ScriptAttribute(string script)
    {
      Script = script;
    }

    /// <summary>
    /// AllowMultiple lets one class carry several of these, each with its own type and script.
    /// </summary>
    public ScriptAttribute(Type type, string script)
    {
      ControlType = type;
      Script = script;
    }

    #region Properties

    public Type ControlType { get; private set; }

    public string Script { get; private set; }

    #endregion
  }
}
