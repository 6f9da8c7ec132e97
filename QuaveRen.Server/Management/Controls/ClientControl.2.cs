/*
 * Base for server controls that have a client-side JavaScript counterpart. During init it
 * registers the control's embedded script resources unless the request is a callback. The first
 * read of InstanceName registers a script block that creates the client object from the control's
 * client and unique IDs; for callback handlers it also adds a function that sends callbacks.
 * During prerender, a control with an instance name schedules RenderScript for itself and all
 * descendant client controls at PreRenderComplete, children first and each control once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
    public abstract class ClientControl : WebControl
    {
        private readonly ScriptWriter _scriptWriter = new ScriptWriter();

        private string _instanceName;
        /// <summary>
        /// Set once the tree walk has run this control's RenderScript, so later walks over the same
        /// subtree skip it.
        /// </summary>
        private bool _scriptRendered;

        protected ClientControl()
        {
        }

        protected ScriptWriter ScriptWriter
        {
            get { return _scriptWriter; }
        }

        protected virtual Type ResourceScriptType
        {
            get { return GetType(); }
        }

        protected abstract string ResourceScript { get; }

        protected virtual string InstanceType
        {
            // Name of the client constructor the instance script invokes; for example, a class
            // named Foo gives SideWinder.Foo.
            get { return "SideWinder." + GetType().Name; }
        }

        protected override void OnInit(EventArgs e)
        {
            // Nothing is registered during callbacks or when the subclass names no resource
            // script.
            if (Page == null || Page.IsCallback || string.IsNullOrEmpty(ResourceScript))
                return;

            var clientScript = Page.ClientScript;

            if (this is ICallbackEventHandler)
                WebResourceHelper.RegisterCallbackableControl(ResourceScriptType, clientScript, ResourceScript);
            else
                WebResourceHelper.RegisterControl(ResourceScriptType, clientScript, ResourceScript);

            // Extra scripts come from ScriptAttribute, including inherited ones; an attribute
            // without ControlType registers under this control's type.
            var attrs = (ScriptAttribute[]) GetType().GetCustomAttributes(typeof (ScriptAttribute), true);
            foreach (var attr in attrs)
            {
                WebResourceHelper.RegisterScript(attr.ControlType ?? GetType(), clientScript, attr.Script);
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            if (Page != null && !Page.IsCallback)
            {
                // Reading InstanceName here also creates it and registers the instance script if
                // that has not already happened.
                if (!string.IsNullOrEmpty(InstanceName))
                {
                    PreRenderScript();
                    // Deferred to PreRenderComplete so every control on the page has finished its
                    // own prerender before scripts are written.
                    Page.PreRenderComplete += delegate { RenderScriptInternal(); };
                }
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
                // Without a Page the name stays null and null is returned; for UniqueID ctl00$dlg
                // the name is _ctl00$dlg.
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
                return;

            // Builds var <name> = new <InstanceType>({clientId, uniqueId}) as an expression tree
            // for ScriptWriter.
            var init = new Var(_instanceName)
                           {
                               Initializer = new CtorInvoke(InstanceType)
                                                 {
                                                     Parameters =
                                                         {
                                                             new Obj
                                                                 {
                                                                     Fields =
                                                                         {
                                                                             {"clientId", new Const {Type = typeof (string), Value = ClientID}},
                                                                             {"uniqueId", new Const {Type = typeof (string), Value = UniqueID}},
                                                                         }
                                                                 }
                                                         }
                                                 }
                           };

            if (this is ICallbackEventHandler)
            {
                // The callback function sends message with context.uniqueId as the target and
                // routes replies to onResult and errors to onError, asynchronously.
                var responseScript =
                    Page.ClientScript.GetCallbackEventReference("context.uniqueId", "message", "this.onResult", "context", "this.onError", true);
                ((CtorInvoke) init.Initializer).Parameters.Add(new Func
                    {
                        Arguments = {"message", "context"},
                        Body = {new Const {Value = responseScript}}
                    });
            }

            // The script block key is the instance name, so ScriptManager ignores a second
            // registration for the same control and type.
            ScriptManager.RegisterClientScriptBlock(this, GetType(), InstanceName, ScriptWriter.Write(init), true);
        }

        private void RenderScriptInternal()
        {
            var controls = GetRenderScriptEnumerator(this);
            while (controls.MoveNext())
            {
                controls.Current.RenderScript();
            }
        }

        /// <summary>
        /// Post-order walk: descendants are yielded before their container, and the flag is set
        /// when the caller asks for the next item, after RenderScript has run.
        /// </summary>
        private static IEnumerator<ClientControl> GetRenderScriptEnumerator(Control container)
        {
            foreach (Control control in container.Controls)
            {
                var children = GetRenderScriptEnumerator(control);
                while (children.MoveNext())
                    yield return children.Current;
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
