using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web.UI;

namespace QuaveRen.Server.Management.Controls
{
	/// <summary>
	/// Default <see cref="IStatusListener"/> implementation.
	/// </summary>
	[DefaultProperty("Message")]
	[ToolboxItem(false)]
	public sealed class StatusBar : ClientControl, IStatusListener
	{
		/// <summary>
		/// Client script resource.
		/// </summary>
		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.StatusBar.js"; }
		}

		/// <summary>
		/// Status message.
		/// </summary>
		[Category("Appearance")]
		[ClientProperty("Message")]
		[DefaultValue("")]
		public string Message
		{
			get { return ViewState["Message"] as string ?? ""; }
			set { ViewState["Message"] = value; }
		}

		/// <summary>
		/// State of messages.
		/// </summary>
		[Category("Appearance")]
		[ClientProperty("State")]
		[DefaultValue(StatusListenerState.None)]
		public StatusListenerState State
		{
			// A state never set reads as None.
			get { return ViewState["State"] == null ? StatusListenerState.None : (StatusListenerState)ViewState["State"]; }
			set { ViewState["State"] = value; }
		}

		/// <summary>
		/// List of the displayed message states.
		/// </summary>
		[Category("Appearance")]
		[ClientProperty("VisibleStates")]
		[DefaultValue((string)null)]
		public StatusListenerState[] VisibleStates
		{
			get
			{
				// When unset, all four states are shown. A new array is built on each read, so
				// changes to it only persist when assigned back.
				return ViewState["VisibleStates"] == null
					? new[]
					{
						StatusListenerState.None,
						StatusListenerState.Notification,
						StatusListenerState.Warning,
						StatusListenerState.Error
					}
					: (StatusListenerState[])ViewState["VisibleStates"];
			}
			set { ViewState["VisibleStates"] = value; }
		}

		/// <summary>
		/// Allows a control to render the content of a client-script block that contains initialization script for the client control.
		/// </summary>
		protected override void RenderScript()
		{
			base.RenderScript();
			var statesBuilder = new StringBuilder();
			statesBuilder.Append("{");
			var first = true;
			// Builds a script object literal from the Css.State constants, e.g. {None:
			// 'none',Notification: 'notification',...}. The field order comes from reflection and
			// is not guaranteed.
			foreach (var fieldInfo in typeof(Css.State).GetFields(System.Reflection.BindingFlags.Public |
																	System.Reflection.BindingFlags.Static))
			{
				if (first)
				{
					first = false;
				}
				else
				{
					statesBuilder.Append(",");
				}
				statesBuilder.AppendFormat("{0}: '{1}'", fieldInfo.Name, fieldInfo.GetValue(null));
			}
			statesBuilder.Append("}");
			string script = string.Format("{0}.init({1});", InstanceName, statesBuilder);
			// The key includes InstanceName, so each status bar registers its own init block,
			// once.
			Page.ClientScript.RegisterClientScriptBlock(GetType(), "init:" + InstanceName, script, true);
			// State arrays get a custom serializer so the client receives their integer values
			// rather than the default format.
			ClientPropertiesSerializer.Serialize(
				Page.ClientScript, this,
				new Dictionary<System.Type, System.Func<object, string>>
				{
					{
						typeof(StatusListenerState[]), x => SerializeMessages(x as StatusListenerState[])
					}
				});
		}

		/// <summary>
		/// Allows server control editor to render its content.
		/// </summary>
		protected override void RenderContents(HtmlTextWriter output)
		{ }

		/// <summary>
		/// Tag of main element.
		/// </summary>
		protected override HtmlTextWriterTag TagKey
		{
			get { return HtmlTextWriterTag.Div; }
		}

		/// <summary>
		/// Handles the System.Web.UI.Control.PreRender event and adds style attribute to main element.
		/// </summary>
		/// <param name="e">An System.EventArgs object that contains the event data.</param>
		protected override void OnPreRender(System.EventArgs e)
		{
			base.OnPreRender(e);
			// Overwrites any CssClass set earlier. The lowercased state name must match a
			// Css.State constant, e.g. Warning gives "sw-editor-information-message warning".
			CssClass = string.Format("{0} {1}", Css.MainStyle, State.ToString().ToLowerInvariant());
		}

		static string SerializeMessages(params StatusListenerState[] states)
		{
			var serializer = new DataContractJsonSerializer(typeof(int[]));
			using (var stream = new MemoryStream())
			{
				serializer.WriteObject(stream, states.Select(x => (int)x).ToArray());
				return Encoding.UTF8.GetString(stream.ToArray());
			}
		}

		static class Css
		{
			#region Fields (5)
			
			public const string MainStyle = "sw-editor-information-message";

			#endregion Fields

			public static class State
			{
				#region Fields (4)

				public const string None = "none";
				public const string Notification = "notification";
				public const string Warning = "warning";
                public const string Error = "error";

				#endregion Fields
			}
		}
	}
}
