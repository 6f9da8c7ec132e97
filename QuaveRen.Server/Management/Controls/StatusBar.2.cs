using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Web.UI;
namespace QuaveRen.Server.Management.Controls
{
  /// <summary>
  /// Represents a WEB control that displays status messages to the user.
  /// </summary>
  [ToolboxItem(false), DefaultProperty("Message")]
  public sealed class StatusBar : ClientControl, IStatusListener
  {
    /// <summary>
    /// Class names shared with the client script; field names become keys and values become class
    /// names in the init object.
    /// </summary>
    private static class Css
    {
      public const string MainStyle = "sw-editor-information-message";
      public static class State
      {
        public const string None = "none";
        public const string Notification = "notification";
        public const string Warning = "warning";
        public const string Error = "error";
      }
    }

    /// <summary>
    /// Type name of initialization script to be registered.
    /// </summary>
    protected override string ResourceScript
    {
      get
      {
        return "QuaveRen.Server.Management.Resources.Scripts.StatusBar.js";
      }
    }

    /// <summary>
    /// Message visible on status bar.
    /// </summary>
    [Category("Appearance")]
    [ClientProperty("Message"), DefaultValue("")]
    public string Message
    {
      get { return ViewState["Message"] as string ?? ""; }
      set { ViewState["Message"] = value; }
    }

    /// <summary>
    /// Gets or sets the state of the status bar.
    /// </summary>
    [DefaultValue(StatusListenerState.None)]
    [Category("Appearance")]
    [ClientProperty("State")]
    public StatusListenerState State
    {
      get 
      {
        // Without a stored value the state is None, which matches the DefaultValue attribute.
        if (ViewState["State"] == null) return StatusListenerState.None;
        return (StatusListenerState)ViewState["State"];
      }
      set { ViewState["State"] = value; }
    }

    /// <summary>
    /// Gets or sets or the states of messages that are visible to the user
    /// when the status server sends notification.
    /// </summary>
    [Category("Appearance")]
    [DefaultValue(null)]
    [ClientProperty("VisibleStates")]
    public StatusListenerState[] VisibleStates
    {
      get 
      {
        // Without a stored value all four states are visible; a new array is returned on each
        // call.
        if (ViewState["VisibleStates"] == null) return new[] { StatusListenerState.None, StatusListenerState.Notification, StatusListenerState.Warning, StatusListenerState.Error };
        return (StatusListenerState[])ViewState["VisibleStates"];
      }
      set { ViewState["VisibleStates"] = value; }
    }

    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "ok")]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "ok")]
    protected override void RenderScript()
    {
      base.RenderScript();
      var states = new StringBuilder();
      states.Append("{");
      bool first = true;
      // Reflection over Css.State produces, for example, "{None: 'none',Notification:
      // 'notification',...}"; adding a constant there sends it to the client automatically.
      foreach(var field in typeof(Css.State).GetFields(BindingFlags.Public | BindingFlags.Static))
      {
        if (first)
          first = false;
        else
          states.Append(",");
        states.AppendFormat("{0}: '{1}'", field.Name, field.GetValue(null));
      }
      states.Append("}");
      var init = string.Format("{0}.init({1});", InstanceName, states);
      // The key includes InstanceName, so each status bar on a page registers its own init block
      // once.
      Page.ClientScript.RegisterClientScriptBlock(GetType(), "init:" + InstanceName, init, true);
      // State arrays get a custom serializer that emits plain integers instead of the default
      // format.
      ClientPropertiesSerializer.Serialize(Page.ClientScript, this, new Dictionary<Type, Func<object, string>>{{typeof(StatusListenerState[]), x => SerializeMessages(x as StatusListenerState[])}});
    }

    /// <summary>
    /// Raises the <see cref="System.Web.UI.Control.PreRender"/> event.
    /// </summary>
    /// <param name="e">An <see cref="System.EventArgs"/> object that contains the event data.</param>
    protected override void OnPreRender(EventArgs e)
    {
      base.OnPreRender(e);
      // The CSS class is the lower-cased enum name, for example "sw-editor-information-message
      // warning", so the enum names must match the Css.State values.
      CssClass = string.Format("{0} {1}", Css.MainStyle, State.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Renders the contents of the control.
    /// </summary>
    /// <param name="output">HtmlTextWriter in what to write.</param>
    protected override void RenderContents(HtmlTextWriter output)
    {
    }

    /// <summary>
    /// Gets the html tag key to be rendered as control's root element.
    /// </summary>
    protected override HtmlTextWriterTag TagKey
    {
      get { return HtmlTextWriterTag.Div; }
    }

    private static string SerializeMessages(params StatusListenerState[] states)
    {
      // The serializer is created for int[] and is given an int[]; the output is a
      // JSON number array such as [0,1,2,3].
      DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(int[]));
      using (var stream = new MemoryStream())
      {
        ser.WriteObject(stream, states.Select(x => (int)x).ToArray());
        return Encoding.UTF8.GetString(stream.ToArray());
      }
    }
  }
}
