/*
 * Hosts a connection-builder dialog in which the user picks a database provider from a dropdown
 * and edits that provider's settings in its own panel. Provider panels are registered once in the
 * constructor and keyed by provider name. OnInit wraps the generated content in a Dialog whose
 * status bar becomes the status listener for the dialog and for every panel. RenderScript passes
 * the dialog, the content element id and the keyed panel list to the client-side initialize call.
 * The Parse command runs on callback and turns a connection string into the provider name plus the
 * values and remainder produced by the matching panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Management.Servicing;
using QuaveRen.Server.Remoting;

namespace QuaveRen.Server.Management.Controls.Connection
{
    [ParseChildren(true)]
    class ConnectionBuilderDialog : CommandBasedCallbackableControl, IStatusProvider
    {
	    private Dialog _dialog;
		private Control _content;

		protected override string ResourceScript
	    {
		    get { return "QuaveRen.Server.Management.Resources.Scripts.ConnectionBuilderDialog.js"; }
	    }

		private readonly Dictionary<string, ProviderPanel> _providers = 
			new Dictionary<string, ProviderPanel>();

		/// <summary>
		/// Keys come from each panel's ProviderName, so those names must be distinct, since
		/// Dictionary.Add throws on a repeated key.
		/// </summary>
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

	    protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            _dialog = new Dialog
            {
	            ShowStatusBar = true,
                ShowCloseButton = true,
                CloseButtonTitle = SR.DialogButton_Cancel,
                Width = 350,
                Height = 335,
                Title = SR.ConnectionBuilderDialog_Title,
                Buttons =
                {
                    new DialogButton
                    {
                        // Button handlers are client script calls on this control's instance; for
                        // example, an InstanceName of cb1 yields cb1.onTestBtnClick().
                        Name = SR.DialogButton_Test,
                        Handler = InstanceName + @".onTestBtnClick()"
                    },
                    new DialogButton
                    {
                        Name = SR.DialogButton_Accept,
                        Handler = InstanceName + ".onAcceptBtnClick()"
                    }
                },
                Content = new Template(x =>
                {
                    // Keeps the created content so RenderScript can pass its ClientID to the
                    // client.
                    x.Controls.Add(_content = CreateContent());
                })
            };

            Controls.Add(_dialog);
			Listener = _dialog.StatusBar;
        }

		private static class CustomId
		{
			public const string ProviderSelector = "selector";
		}

		private Control CreateContent()
		{
		    var selector = new DropDownList().AddAttribute("cid", CustomId.ProviderSelector);

            var table = new Table().Apply(x => x.CssClass = "providers");

			var row = table.CreateRow();

			row.CreateCell(new Label { Text = SR.ConnectionBuilderDialog_ProviderPrompt }).Apply(x => x.CssClass = "property-name");	
			row.CreateCell(selector.WrapInput()).Apply(x => x.CssClass = "property-value");

			var panel = new Panel
			{
				Controls = { table },
                CssClass = "sw-connection-builder"
			};

			foreach (var pair in _providers)
			{
				selector.Items.Add(new ListItem(pair.Value.ProviderFriendlyName, pair.Key));
				var provider = pair.Value;

				// Reads _dialog.StatusBar, so _dialog must already be assigned when this content
				// is created.
				provider.Listener = _dialog.StatusBar;

				// The wrapper's cid equals the provider key, which is also the value of that
				// provider's dropdown item.
				var container = new Panel { Controls = { provider } }
                    .AddAttribute("cid", pair.Key);
				panel.Controls.Add(container);
			}

			return panel;
		}

        protected override void RenderScript()
        {
            base.RenderScript();

            var invoke = this.ToExpression().Invoke("initialize",
              _dialog.ToExpression(),
              new Const { Type = typeof(string), Value = _content.ClientID },
              new JsArray(_providers.Select(x => new Obj
              {
                  Fields =
                  {
                      {"name", new Const { Type = typeof(string), Value = x.Key }},
                      {"value", x.Value.ToExpression()}
                  }
              }).ToArray())
          );

            // The block is registered under this type and the key InstanceName plus _initialize.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(invoke), true);
            ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
        }

		[Command]
		[return: CommandParameter("provider")]
		public string Parse(
			string connection,
			out string parsedValues,
			out string rest)
		{
			IDictionary<string, string> values;
		    var provider = GeneratorFactory.ResolveProvider(connection, out values);

			// A provider with no registered panel gets a CustomDataProviderPanel built for that
			// name. Only that kind of panel also receives the raw connection string under
			// ConnectionString.
			var panel = _providers.ContainsKey(provider)
						? _providers[provider]
						: new CustomDataProviderPanel(provider);
			
            if (panel is CustomDataProviderPanel)
			    values.Add("ConnectionString", connection);

			panel.Parse(values, out parsedValues, out rest);
			
			return provider;
		}

		[ClientProperty("StatusListener")]
		public IStatusListener Listener { get; set; }
	}
}
