/*
 * Hosts a connection-string editor dialog and hands parsing of an existing connection string to
 * the matching provider panel. The constructor receives panels keyed by provider name. OnInit
 * builds the dialog and points Listener at its status bar. RenderScript later passes the dialog
 * and every keyed panel to the client-side initialize call. The Parse command picks a panel by the
 * resolved provider name, and that panel splits the settings into form values and leftover text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Management.Servicing;
using JetBrains.Annotations;

namespace QuaveRen.Server.Management.Controls.Connection
{
    [ParseChildren(true)]
    internal class ConnectionStringDialog : CommandBasedCallbackableControl, IStatusProvider
    {
        /// <summary>
        /// Keyed by provider name as returned by GeneratorFactory.ResolveProvider. Parse rejects
        /// any name not present here, and RenderScript sends each entry to the client as a
        /// name/value pair.
        /// </summary>
        private IDictionary<string, ProviderPanel> _providers;
        private Dialog _dialog;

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
            // Status messages go to the dialog's status bar. This must be set before RenderScript,
            // which serializes it as the StatusListener client property.
            Listener = _dialog.StatusBar;
        }

        protected override void RenderScript()
        {
            base.RenderScript();

            var script = this.ToExpression().Invoke("initialize",
                _dialog.ToExpression(),
                new JsArray(_providers.Select(x => new Obj
                {
                    Fields =
                    {
                        { "name", new Const { Type = typeof (string), Value = x.Key } },
                        { "value", x.Value.ToExpression() }
                    }
                }).ToArray())
            );

            Page.ClientScript.RegisterClientScriptBlock(GetType(), (string)(InstanceName + "_initialize"), ScriptWriter.Write(script), true);
            ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
        }

        [UsedImplicitly, Command]
        [return: CommandParameter("provider")]
        public string Parse(string connection, string commandTimeout, out string parsedValues, out string rest)
        {
            IDictionary<string,string> dict;
            string provider = GeneratorFactory.ResolveProvider(connection, out dict);

            if (!_providers.ContainsKey(provider))
            {
                throw new Exception(string.Format(SR.AuditUnsupportedProviderError, provider));
            }

            var providerPanel = _providers[provider];
            // Custom panels read the whole original string, so it is added under the key that
            // CustomDataProviderPanel.Parse maps to its single text area.
            if (providerPanel is CustomDataProviderPanel)
            {
                dict.Add("ConnectionString", connection);
            }

            providerPanel.Parse(dict, out parsedValues, out rest);

            int val;
            // An empty timeout passes, "30" passes and "abc" throws. The number is only checked,
            // not returned, and the check runs after the panel has already filled both out values.
            if (!string.IsNullOrEmpty(commandTimeout) && !int.TryParse(commandTimeout, out val))
            {
                throw new Exception(SR.InvalidTimeout);
            }
            return provider;
        }

        [ClientProperty("StatusListener")]
        public IStatusListener Listener { get; set; }
    }
}
