/*
 * Base for web controls that have a client-side JavaScript object. OnInit registers the control's
 * resource script plus every script named by ScriptAttribute. The first read of InstanceName
 * registers a script declaring the client object "_" + UniqueID, built from clientId, uniqueId
 * and, for callback handlers, a callback-sending function. At PreRenderComplete, RenderScript runs
 * on the control's ClientControl descendants, children first, and then on the control itself, each
 * at most once.
 */
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
	public abstract class ClientControl : WebControl
	{
		private readonly ScriptWriter _scriptWriter = new ScriptWriter();

		private string _instanceName;
		private bool _scriptRendered;

		protected ScriptWriter ScriptWriter
		{
			get { return _scriptWriter; }
		}

		protected virtual System.Type ResourceScriptType
		{
			get { return GetType(); }
		}

		protected virtual string InstanceType
		{
			// For example, a subclass named Grid yields "SideWinder.Grid" as the client
			// constructor.
			get { return "SideWinder." + GetType().Name; }
		}

		protected abstract string ResourceScript { get; }

		protected override void OnInit(System.EventArgs e)
		{
			if (Page == null || Page.IsCallback || string.IsNullOrEmpty(ResourceScript))
			{
				return;
			}

			// Callback handlers are registered through a separate helper from plain controls.
			if (this is ICallbackEventHandler)
			{
				WebResourceHelper.RegisterCallbackableControl(ResourceScriptType, Page.ClientScript, ResourceScript);
			}
			else
			{
				WebResourceHelper.RegisterControl(ResourceScriptType, Page.ClientScript, ResourceScript);
			}

			var type = GetType();
			// Attributes on base classes count too. An attribute without ControlType registers
			// against the concrete type.
			foreach (ScriptAttribute attr in type.GetCustomAttributes(typeof(ScriptAttribute), true))
			{
				WebResourceHelper.RegisterScript(attr.ControlType ?? type, Page.ClientScript, attr.Script);
			}
		}

		protected override void OnPreRender(System.EventArgs e)
		{
			// Reading InstanceName here registers the instance script on first access.
			// PreRenderComplete is subscribed for every such control; the _scriptRendered flag
			// keeps a control reached by several walks from rendering twice.
			if (Page != null && !Page.IsCallback && !string.IsNullOrEmpty(InstanceName))
			{
				PreRenderScript();
				// During the initial render notify controls on PreRenderComplete
				Page.PreRenderComplete += (sender, args) => RenderScriptInternal();
			}

			base.OnPreRender(e);
		}

		protected virtual void PreRenderScript()
		{
		}

		protected virtual void RenderScript()
		{
		}
		
		public string InstanceName
		{
			get
			{
				// The name is computed lazily and, as a side effect, registers the client instance
				// declaration.
				if (_instanceName == null && Page != null)
				{
					_instanceName = "_" + UniqueID;
					RenderInstanceScript();
				}

				return _instanceName;
			}
		}

		private void RenderInstanceScript()
		{
			if (Page.IsCallback)
			{
				return;
			}

			var statement = new Var(_instanceName)
				{
					Initializer = new CtorInvoke(InstanceType)
						{
							Parameters =
								{
									new Obj
										{
											Fields =
												{
													{ "clientId", new Const { Value = ClientID, Type = typeof(string) } },
													{ "uniqueId", new Const { Value = UniqueID, Type = typeof(string) } }
												}
										}
								}
						}
				};

			if (this is ICallbackEventHandler)
			{
				// Produces JavaScript that sends "message" to the server control identified by
				// context.uniqueId, reporting to this.onResult or this.onError; true makes the
				// call asynchronous.
				var callbackReference = Page.ClientScript.GetCallbackEventReference("context.uniqueId", "message", "this.onResult", "context", "this.onError", true);
				((CtorInvoke)statement.Initializer).Parameters.Add(new Func
					{
						Arguments = { "message", "context" },
						Body =
							{
								new Const { Value = callbackReference }
							}
					});
			}

			// InstanceName is the script key, so a repeat registration under the same type and key
			// is ignored.
			ScriptManager.RegisterClientScriptBlock(this, GetType(), InstanceName, ScriptWriter.Write(statement), true);
		}

		private void RenderScriptInternal()
		{
			var enumerator = GetRenderScriptEnumerator(this);
			while (enumerator.MoveNext())
			{
				enumerator.Current.RenderScript();
			}
		}

		/// <summary>
		/// Post-order recursive walk that yields children before their container. Each control is
		/// flagged as it is handed out, so a later walk from an ancestor's handler skips it.
		/// </summary>
		private static IEnumerator<ClientControl> GetRenderScriptEnumerator(Control container)
		{
			foreach (Control child in container.Controls)
			{
				var enumerator = GetRenderScriptEnumerator(child);

				while (enumerator.MoveNext())
				{
					yield return enumerator.Current;
				}
			}

			var clientControl = container as ClientControl;
			if (clientControl != null && !clientControl._scriptRendered)
			{
				yield return clientControl;
				clientControl._scriptRendered = true;
			}
		}
	}
}
