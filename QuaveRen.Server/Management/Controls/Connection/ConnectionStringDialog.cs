/*
 * Shows a connection-string dialog whose provider panels are supplied by the caller rather than
 * built here, with content loaded from an embedded ConnectionStringEditor user control. OnInit
 * creates the Dialog with only an Accept button and makes its status bar the listener.
 * RenderScript sends the dialog and the keyed panel list to the client initialize call. The Parse
 * command resolves the provider from a connection string, requires it to be one of the supplied
 * panels, delegates parsing to that panel and then checks an optional command timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Controls.Connection;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Management.Servicing;
using QuaveRen.Server.Remoting;

namespace QuaveRen.Server.Management.Controls.Connection
{
    [ParseChildren(true)]
    class ConnectionStringDialog : CommandBasedCallbackableControl, IStatusProvider
    {
        private IDictionary<string, ProviderPanel> _providers;
        private Dialog _dialog;

        /// <summary>
        /// The dictionary is kept as passed, and its keys must match the provider names
        /// ResolveProvider returns for Parse to accept them.
        /// </summary>
        public ConnectionStringDialog(IDictionary<string, ProviderPanel> providers)
        {
            _providers = providers;            
        }

        protected override string ResourceScript
	    {
		    get { return "QuaveRen.Server.Management.Resources.Scripts.ConnectionStringDialog.js"; }
	    }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            _dialog = new Dialog
            {
                ShowStatusBar = true,
                ShowCloseButton = true,
                CloseButtonTitle = SR.DialogButton_Cancel,
                Width = 500,
                Height = 400,
                Title = SR.ConnectionBuilderDialog_Title,
                Buttons =
                {
                    new DialogButton
                    {
                        Name = SR.DialogButton_Accept,
                        Handler = InstanceName + ".onAcceptBtnClick()"
                    }
                },
                Content = new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.ConnectionStringEditor.ascx"))
            };

            Controls.Add(_dialog);
            Listener = _dialog.StatusBar;
        }

        protected override void RenderScript()
        {
            base.RenderScript();

            var invoke = this.ToExpression().Invoke("initialize",
              _dialog.ToExpression(),
              new JsArray(_providers.Select(x => new Obj
              {
                  Fields =
                  {
                      {"name", new Const { Type = typeof(string), Value = x.Key }},
                      {"value", x.Value.ToExpression()}
                  }
              }).ToArray())
          );

            Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(invoke), true);
            // Emits the properties marked ClientProperty, such as Listener under the name
            // StatusListener.
            ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
        }        

        [Command]
        [return: CommandParameter("provider")]
        public string Parse(
            string connection,
            string commandTimeout,
			out string parsedValues,
			out string rest)
        {
            IDictionary<string, string> values;
            var provider = GeneratorFactory.ResolveProvider(connection, out values);

            // Unlike the builder dialog, an unknown provider is rejected with an exception rather
            // than handled by a custom panel.
            if (!_providers.ContainsKey(provider))
            {
                throw new Exception(String.Format(SR.AuditUnsupportedProviderError, provider));
            }

            var panel = _providers[provider];
            if (panel is CustomDataProviderPanel)
                values.Add("ConnectionString", connection);

            panel.Parse(values, out parsedValues, out rest);            

            int outTimeout;
            // A null or empty timeout is accepted; otherwise it must parse as an Int32, so 30
            // passes while abc or 3000000000 throws.
            if (!String.IsNullOrEmpty(commandTimeout) && !Int32.TryParse(commandTimeout, out outTimeout))
            {
                throw new Exception(SR.InvalidTimeout);
            }

            return provider;
        }

        [ClientProperty("StatusListener")]
        public IStatusListener Listener { get; set; }
    }
}
