/*
 * Dialog for composing a database connection string, with one provider panel per supported
 * database and a dropdown to switch between them. Init builds the dialog with Test and Accept
 * buttons that call the client instance, plus a content template holding the selector and each
 * panel. All panels report to the dialog's status bar. RenderScript emits a call to the client
 * object's initialize with the dialog, the content element ID and the list of names and panels.
 * The Parse callback command detects the provider of an existing connection string and splits it
 * into values the matching panel understands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Servicing;

namespace QuaveRen.Server.Management.Controls.Connection
{
    [ParseChildren(true)]
    internal class ConnectionBuilderDialog : CommandBasedCallbackableControl, IStatusProvider
    {
        private static class CustomId
        {
            /// <summary>
            /// Value of the selector's cid attribute; each panel wrapper uses its provider key as
            /// its cid instead.
            /// </summary>
            public const string ProviderSelector = "selector";
        }

        private Dialog _dialog;
        private Control _content;

        /// <summary>
        /// Keyed by each panel's ProviderName; a repeated name would make the constructor throw.
        /// </summary>
        private readonly Dictionary<string, ProviderPanel> _providers = new Dictionary<string, ProviderPanel>();

        public ConnectionBuilderDialog()
        {
            Action<ProviderPanel> add = panel => _providers.Add(panel.ProviderName, panel);
            add(new MsSqlPanel());
            add(new MySqlPanel());
            add(new OraclePanel());
            add(new PostgreSqlPanel());
            add(new CtreeAcePanel());
            add(new OleSqlPanel());
        }

        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.ConnectionBuilderDialog.js"; }
        }

        protected override void OnInit(EventArgs e)
        {
            // Base init runs first, so the control's scripts are registered before the dialog is
            // built.
            base.OnInit(e);

            _dialog = new Dialog
                          {
                              ShowStatusBar = true,
                              ShowCloseButton = true,
                              CloseButtonTitle = Resources.SR.DialogButton_Cancel,
                              Width = 350,
                              Height = 335,
                              Title = Resources.SR.ConnectionBuilderDialog_Title,
                              Buttons =
                                  {
                                      new DialogButton
                                          {
                                              // Reading InstanceName here also registers the
                                              // client instance script, which the button handlers
                                              // call.
                                              Name = Resources.SR.DialogButton_Test,
                                              Handler = InstanceName + ".onTestBtnClick()"
                                          },
                                      new DialogButton
                                          {
                                              Name = Resources.SR.DialogButton_Accept,
                                              Handler = InstanceName + ".onAcceptBtnClick()"
                                          }
                                  },
                              Content = new Template(x =>
                                                         {
                                                             // _content is set only when the template is
                                                             // instantiated; RenderScript reads its ClientID, so
                                                             // it relies on that having happened.
                                                             x.Controls.Add(_content = CreateContent());
                                                         })
                          };
            Controls.Add(_dialog);
            // The dialog's status bar becomes the status listener exposed to the client.
            Listener = _dialog.StatusBar;
        }

        private Control CreateContent()
        {
            var providerSelector = (DropDownList) new DropDownList().AddAttribute("cid", CustomId.ProviderSelector);

            var providerPanel = (Table) new Table().Apply(x => x.CssClass = "providers");

            var providerRow = providerPanel.CreateRow();
            providerRow.CreateCell(new Label {Text = Resources.SR.ConnectionBuilderDialog_ProviderPrompt})
                .Apply(x => x.CssClass = "property-name");
            providerRow.CreateCell(providerSelector.WrapInput())
                .Apply(x => x.CssClass = "property-value");

            var panel = new Panel
                            {
                                Controls = {providerPanel},
                                CssClass = "sw-connection-builder"
                            };

            // Each provider adds a dropdown item whose value is its key, and its panel is wrapped
            // in a Panel whose cid is that same key.
            foreach (var provider in _providers)
            {
                providerSelector.Items.Add(new ListItem(provider.Value.ProviderFriendlyName, provider.Key));

                var p = provider.Value;
                // Reads _dialog when the template runs, so the dialog must have been assigned by
                // then.
                p.Listener = _dialog.StatusBar;

                var element = new Panel {Controls = {p}}
                    .AddAttribute("cid", provider.Key);

                panel.Controls.Add(element);
            }

            return panel;
        }

        protected override void RenderScript()
        {
            base.RenderScript();

            // Builds <instance>.initialize(dialog, contentClientId, [{name, value}, ...]) with one
            // entry per provider.
            var init = this.ToExpression().Invoke("initialize",
                                                 _dialog.ToExpression(),
                                                 new Const {Type = typeof (string), Value = _content.ClientID},
                                                 new JsArray(_providers.Select(x => new Obj
                                                                                        {
                                                                                            Fields =
                                                                                                {
                                                                                                    {"name", new Const {Type = typeof (string), Value = x.Key}},
                                                                                                    {"value", x.Value.ToExpression()}
                                                                                                }
                                                                                        })
                                                                    .ToArray())
                );

            Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(init), true);

            ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
        }


        #region Callbacks

        /// <summary>
        /// Callback command: its return value is sent as provider, and the out parameters
        /// parsedValues and rest are sent under those names.
        /// </summary>
        [Command]
        [return: CommandParameter("provider")]
        public string Parse(string connection, out string parsedValues, out string rest)
        {
            IDictionary<string, string> values;
            // The detected provider picks the panel, and the out values feed that panel's Parse.
            var provider = GeneratorFactory.ResolveProvider(connection, out values);

            // A provider without a built-in panel falls back to a CustomDataProviderPanel, which
            // also receives the whole string as ConnectionString.
            var panel = _providers.ContainsKey(provider) ? _providers[provider] : new CustomDataProviderPanel(provider);
            if (panel is CustomDataProviderPanel)
            {
                values.Add("ConnectionString", connection);
            }

            panel.Parse(values, out parsedValues, out rest);
            return provider;
        }

        #endregion

        #region Client properties

        /// <summary>
        /// ClientPropertiesSerializer exposes this to the client under the name StatusListener.
        /// </summary>
        [ClientProperty("StatusListener")]
        public IStatusListener Listener { get; set; }

        #endregion
    }
}
