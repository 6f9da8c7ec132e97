/*
 * Renders a three-step wizard for building a semantic model from a relational data source, and
 * answers the client script's commands for it. OnInit builds a status bar, the templated
 * ModelWizard (data-source, table-selection and generating steps) and a connection-string dialog.
 * All three are fed from one lazily built provider-panel dictionary. RenderScript then emits an
 * initialize call carrying their client IDs and messages. The client calls Populate to list the
 * items behind a connection, Generate to estimate the work and then either ask for confirmation or
 * start generation, and GetStatus to poll the journal entry named by the id Generate returned.
 */
namespace QuaveRen.Server.Management.Controls
{
  using Connection;
  using CallbackContract;
  using DataModel.SemanticModeling;
  using DataModel.SemanticModeling.Data;
  using DataModel.SemanticModeling.Definition;
  using DataModel.SemanticModeling.RelationalModel.Definition;
  using DataModel.SemanticModeling.RelationalModel;
  using DataModel.RelationalProvider.Data;
  using DataModel.RelationalProvider.Definition;
  using SR = Resources.SR;
  using Servicing;
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Web.Security;
  using System.Web.UI;
  using System.Web.UI.HtmlControls;
  using System.Web.UI.WebControls;
  using Auditing;
  using Journal;
  using System.ServiceModel;
  using Implementation;
  using JournalEntryStatus = Journal.JournalEntryStatus;
  using System.Runtime.InteropServices;

  [ToolboxItem(false)]
  public sealed partial class NewModelWizard : CommandBasedCallbackableControl, INamingContainer, IStatusProvider
  {
    /// <summary>
    /// Name under which GeneratorFactory creates every data source in this control, whether for
    /// listing or for estimating.
    /// </summary>
    private const string DataSourceName = "DataSource";
    /// <summary>
    /// Threshold on the EstimateModel score above which Generate asks for confirmation; the client
    /// warning divides it by 60 and shows it as minutes, so 300 reads as 5.
    /// </summary>
    private const double WarningLimit = 300d;
    /// <summary>
    /// CSS classes for the disabled icon button of each listed item, chosen by whether the schema
    /// item is a Table or a view.
    /// </summary>
    private const string TableItemStyle = "table-item";
    private const string ViewItemStyle = "view-item";
    /// <summary>
    /// Cap on the per-table row count used in the estimate, so a table of any size counts as at
    /// most 100000 rows.
    /// </summary>
    private const ulong MaxRowCount = 100000;

    /// <summary>
    /// Panels for providers with dedicated UI, looked up by factory key with the dictionary's
    /// default case-sensitive comparer; any other registered provider gets a
    /// CustomDataProviderPanel instead.
    /// </summary>
    private readonly IDictionary<string, ProviderPanel> _builtInProviderPanels = new Dictionary<string, ProviderPanel>
                                                                                     {
                                                                                       { "SQLCLIENT", new MsSqlPanel() },
                                                                                       { "MYSQL", new MySqlPanel() },
                                                                                       { "ORACLE", new OraclePanel() },
                                                                                       { "POSTGRESQL", new PostgreSqlPanel() },
                                                                                       { "CTREE", new CtreeAcePanel() },
                                                                                     };

    /// <summary>
    /// Filled on the first read of Providers and keyed by each panel's ProviderName rather than the
    /// factory key; the connection-string dialog reads this field directly.
    /// </summary>
    private IDictionary<string, ProviderPanel> _providers;
    private StatusBar _statusBar;
    private ModelWizard _wizard;
    private ConnectionStringDialog _connectionString;

    static NewModelWizard()
    {
      // Registers the enum with CallbackResult so callback results can carry the state GetStatus
      // returns through its out parameter.
      CallbackResult.RegisterKnownType<StatusListenerState>();
    }

    public string CompleteRedirectUrl
    {
      // Returns an empty string, never null, when nothing was set.
      get { return ViewState["CompleteRedirectUrl"] as string ?? string.Empty; }
      // Resolved against this control before it is stored, so an app-relative '~/' path reaches
      // the client already usable.
      set { ViewState["CompleteRedirectUrl"] = ResolveUrl(value); }
    }

    protected override HtmlTextWriterTag TagKey
    {
      get { return HtmlTextWriterTag.Div; }
    }

    protected override string ResourceScript
    {
      get
      {
        return "QuaveRen.Server.Management.Resources.Scripts.NewModelWizard.js";
      }
    }

    private IDictionary<string, ProviderPanel> Providers
    {
      get
      {
        // Built once per control instance, and every panel's busy indicator is scoped to this
        // control's client element; Dictionary.Add throws if two factories yield panels with the
        // same ProviderName.
        if (_providers == null)
        {
          _providers = new Dictionary<string, ProviderPanel>();
          Action<ProviderPanel> initialize = panel =>
                                    {
                                      panel.BusyIndicatorContainerSelector = "#" + ClientID;
                                      _providers.Add(panel.ProviderName, panel);
                                    };

          foreach (var factory in DataProviderRegistry.GetAvailableProviderFactories())
          {
            var providerName = factory.Key;
            initialize(_builtInProviderPanels.ContainsKey(providerName)
                         ? _builtInProviderPanels[providerName]
                         : new CustomDataProviderPanel(providerName));
          }
        }
        return _providers;
      }
    }

    protected override void OnInit(EventArgs e)
    {
      base.OnInit(e);
      // Order matters here. The status bar becomes Listener before ModelWizard is created, so the
      // wizard and its data-source panel receive it. Reading Providers on the wizard line also
      // fills _providers before the dialog uses that field on the next line.
      Controls.Add(_statusBar = new StatusBar
                                  {
                                    Message = SR.NewModelWizard_WelcomeMessage,
                                    State = StatusListenerState.Notification,
                                  });
      Listener = _statusBar;
      Controls.Add(_wizard = new ModelWizard(Providers) { Listener = Listener, });
      _connectionString = new ConnectionStringDialog(_providers);
      Controls.Add(_connectionString);
    }

    /// <summary>
    /// Opens a connection for the given string and keeps the schema items that are TableItems. It
    /// renders one row per item: a checkbox tagged cid=ds-item, a disabled icon button styled as
    /// table or view, and the HTML-encoded schema-qualified name. The markup goes back to the
    /// client as 'tables'.
    /// </summary>
    [Command]
    [return: CommandParameter("tables")]
    public string Populate(string connection)
    {
      var table = new System.Web.UI.WebControls.Table();
      using (IDbConnection dbConnection = CreateDataSource(connection).CreateConnection())
      {
        dbConnection.Open();
        var relationalSchemaItems = dbConnection.GetDataSourceSchema(SchemaType.Views).OfType<TableItem>();
        foreach (TableItem item in relationalSchemaItems)
        {
          bool isTable = item is DataModel.SemanticModeling.RelationalModel.Definition.Table;
          string schema = item.Schema;
          string itemName = item.Name;
          var cellContent = new Panel();
          cellContent.Controls.Add(new CheckBox().AddAttribute("cid", "ds-item"));
          cellContent.Controls.Add(new Button { CssClass = isTable ? TableItemStyle : ViewItemStyle, Enabled = false });
          cellContent.Controls.Add(new Label { Text = InputOutputProcessor.HtmlEncode(new DbTableName(schema, itemName).ToString()) });
          table.CreateRow().CreateCell(cellContent);
        }
      }

      // The table is rendered into a string so the client receives ready markup rather than a
      // control tree.
      using (var buf = new StringWriter(CultureInfo.InvariantCulture))
      using (var writer = new HtmlTextWriter(buf))
      {
        table.RenderControl(writer);
        return buf.ToString();
      }
    }

    /// <summary>
    /// Rejects an empty name or connection, then either reports a long operation with a null
    /// requestId or starts generation. With force false and an estimate above WarningLimit,
    /// isLongOperation comes back true; the client warning text asks the user to press Next again
    /// to proceed.
    /// </summary>
    [Command]
    [return: CommandParameter("requestId")]
    public string Generate(string name, string connection, string commandTimeout, string items, [Optional] bool findRelations, [Optional] bool force, out bool isLongOperation)
    {
      if (string.IsNullOrEmpty(name))
      {
        throw new ArgumentNullException("name");
      }

      if (string.IsNullOrEmpty(connection))
      {
        throw new ArgumentNullException("connection");
      }

      // Items arrive as one comma-separated string: 'a,,b' yields two names, and a null or empty
      // string yields none.
      string[] selectedItems = string.IsNullOrEmpty(items)
          ? new string[0]
          : items.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);

      int result;
      // A missing or unparsable timeout becomes null rather than an error; '30' gives 30 and 'abc'
      // gives null.
      int? timeout = Int32.TryParse(commandTimeout, out result) ? result : (int?)null;

      // Because && short-circuits, a forced request skips EstimateModel entirely and opens no
      // extra connection for it.
      isLongOperation = !force && EstimateModel(connection, selectedItems, timeout) > WarningLimit;
      if (isLongOperation)
      {
        return null;
      }

      // The string GenerateModel returns goes back as requestId, which GetStatus later parses as a
      // Guid.
      return GenerateModel(name, connection, timeout, selectedItems, findRelations);
    }

    /// <summary>
    /// Maps the journal status to a message and a status-bar state. The return value, sent as
    /// keepAlive, is true only while the request is Submitted or InProgress, so the client keeps
    /// polling in just those two states.
    /// </summary>
    [Command]
    [return: CommandParameter("keepAlive")]
    public bool GetStatus(string requestId, out string message, out StatusListenerState state)
    {
      switch (GetRequestStatus(requestId, out message))
      {
        case JournalEntryStatus.DoesNotExist:
          message = null;
          state = StatusListenerState.None;
          return false;
        case JournalEntryStatus.Cancelled:
          message = SR.GeneratingStep_RequestWasCanceled;
          state = StatusListenerState.Warning;
          return false;
        case JournalEntryStatus.Submitted:
          message = SR.GeneratingStep_RequestHasPendingState;
          state = StatusListenerState.Notification;
          return true;
        case JournalEntryStatus.Failed:
          // Only Failed keeps the journal's exception message, appended after the generic failure
          // text; when there is no detail, nothing is appended.
          message = SR.GeneratingStep_RequestFailed + (message ?? "");
          state = StatusListenerState.Error;
          return false;
        case JournalEntryStatus.InProgress:
          message = SR.GeneratinStep_RequestIsExecuting;
          state = StatusListenerState.Notification;
          return true;
        default:
          // Any status not listed above is reported as an error and ends polling.
          message = SR.GeneratingStep_RequestStatusNotRecognized;
          state = StatusListenerState.Error;
          return false;
      }
    }

    /// <summary>
    /// Exposed to the client as StatusListener by the serializer at the end of RenderScript; OnInit
    /// points it at the status bar.
    /// </summary>
    [ClientProperty("StatusListener")]
    public IStatusListener Listener { get; set; }

    protected override void RenderScript()
    {
      base.RenderScript();
      // Builds a client call initialize(config, dialog). Config carries the wizard and step client
      // IDs in step order, each provider's name and panel expression, and the model-name pattern
      // and error texts. It also carries the connection error, the long-run warning and the
      // completion redirect URL.
      MethodInvoke initialization = this.ToExpression().Invoke("initialize",
                                                                new Obj
                                                                  {
                                                                    Fields =
                                                                    {
                                                                    { "wizardId", new Const { Type = typeof(string), Value = _wizard.WizardControl.ClientID } },
                                                                    {
                                                                      "wizardSteps",
                                                                      new JsArray(_wizard.Steps.Select(x => new Const { Type = typeof(string), Value = x.ClientID }).ToArray())
                                                                    },
                                                                    {
                                                                      "providers",
                                                                      new JsArray(Providers.Select(x => new Obj
                                                                                                          {
                                                                                                            Fields =
                                                                                                            {
                                                                                                            { "name", new Const { Type = typeof(string), Value = x.Key } },
                                                                                                            { "value", x.Value.ToExpression() }
                                                                                                            }
                                                                                                          }).ToArray())
                                                                    },
                            { "modelNameRegExp", new Const { Type = typeof(string), Value = InputOutputProcessor.ResourceNameValidationExpression } },
                            {
                              "modelNameError",
                              new Const { Type = typeof(string), Value = SR.ModelNameValidationErrorMessage }
                            },
                            {
                              "modelNameTooLongError",
                              new Const { Type = typeof(string), Value = SR.ModelNameTooLongErrorMessage }
                            },
                      { "modelNameRequiredError", new Const { Type = typeof(string), Value = "Semantic model name should be provided." } },
                      {
                        "connectionError",
                        new Const
                          {
                            Type = typeof(string),
                            Value = "Unable to connect to a data source using the specified connection string.<br/>" +
                                    "Please make sure that you specified a valid connection string.<br/>"
                          }
                      },
                      {
                        "longTimeWarning",
                        new Const { Type = typeof(string), Value = string.Format("The time to generate the model will be longer than {0} minutes. Press Next again if you want to proceed.", WarningLimit/60) }
                      },
                                                                    { "redirectUrl", new Const { Type = typeof(string), Value = CompleteRedirectUrl } },
                                                                    }
                                                                  },
                                                                _connectionString.ToExpression());
      // The key includes InstanceName, so each wizard instance on a page registers its own block
      // once.
      Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(initialization), true);

      ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
    }

    private static RelationalDataSource CreateDataSource(string connectionString)
    {
      return GeneratorFactory.CreateDataSource(DataSourceName, connectionString);
    }

    /// <summary>
    /// Scores the work as rows times columns summed over the selected tables, divided by 50000 and
    /// rounded up. For example, a table with 250000 rows (capped to 100000) and 10 columns adds
    /// 1000000, giving 20. A table without a RowCount statistic counts as zero rows.
    /// </summary>
    private static double EstimateModel(string connectionString, string[] items, int? commandTimeout)
    {
      var dataSource = CreateDataSource(connectionString);
      // The estimation generator reads table statistics such as RowCount through the same kind of
      // data source, and a null timeout is passed on as is.
      var estimationGenerator = GeneratorFactory.CreateDataSourceViewEstimationGenerator(dataSource, commandTimeout);
      var dataSourceView = (DataModel.RelationalProvider.Definition.RelationalDataSourceView)estimationGenerator.Generate(dataSource, items);
      double time = 0;

      try
      {
        foreach (var table in dataSourceView.Tables)
        {
          ulong rows = 0;
          ulong columns = Convert.ToUInt64(table.Columns.Count);
          object propValue;
          if (table.StatisticalProperties.TryGetValue("RowCount", out propValue))
          {
            rows = Convert.ToUInt64(propValue);
          }
          if (rows > MaxRowCount)
          {
            rows = MaxRowCount;
          }

          // Checked, so a product beyond the ulong range throws instead of wrapping to a small
          // value.
          time += checked(rows * columns);
        }
      }
      catch (OverflowException)
      {
        // After division the overflow score is about 3.7e14, far above WarningLimit, so an
        // unforced Generate always treats it as a long operation.
        time = ulong.MaxValue;
      }

      return Math.Ceiling(time / 50000);
    }

    /// <summary>
    /// Looks up the journal entry by Guid; an id that is not a valid Guid makes the Guid
    /// constructor throw FormatException. The exception detail is queried only for Failed entries,
    /// and message is null for every other status.
    /// </summary>
    private static JournalEntryStatus GetRequestStatus(string id, out string message)
    {
      if (string.IsNullOrEmpty(id))
      {
        throw new ArgumentNullException("id");
      }

      var journalId = new Guid(id);
      var journal = ServiceFactory.Instance.Get<IJournal>();

      JournalEntryStatus status = journal.Select<JournalEntryStatus>(new JournalEntryStatusQuery(journalId));
      if (status == JournalEntryStatus.Failed)
      {
        ExceptionDetail detail = journal.Select<ExceptionDetail>(new JournalEntryDetailsQuery(journalId));
        message = (detail != null) ? detail.Message : null;
      }
      else
      {
        message = null;
      }

      return status;
    }

    /// <summary>
    /// Logs an audit record with the given id as an Other action from the Wizard source, with the
    /// user's name and email when a user is given and null otherwise.
    /// </summary>
    private static void Audit(string auditRecordId, MembershipUser user)
    {
      ServiceFactory.Instance.Get<IAuditingService>().Log(new AuditRecord
                                                            {
                                                              Id = auditRecordId,
                                                              OperationContext = new RequestOperationContext
                                                                                   {
                                                                                     ActionType = AuditActionType.Other,
                                                                                     RequestSource = AuditRequestSource.Wizard,
                                                                                     User = (user != null) ? user.UserName : null,
                                                                                     Email = (user != null) ? user.Email : null,
                                                                                   },
                                                            });
    }

    /// <summary>
    /// Template-driven container that creates the three steps in OnInit and places them into the
    /// template's _content cell in InitializeTemplate. The outer wizard reads Steps and
    /// WizardControl for client IDs when it renders script.
    /// </summary>
    private class ModelWizard : TemplatedControl, IStatusProvider
    {
      private readonly IDictionary<string, ProviderPanel> _providers;
      private Control _wizard;
      private WizardStep _dataSourceStep;
      private WizardStep _tableSelectionStep;
      private WizardStep _generatingStep;

      public ModelWizard(IDictionary<string, ProviderPanel> providers)
      {
        if (providers == null)
        {
          throw new ArgumentNullException("providers");
        }
        _providers = providers;
      }

      public IStatusListener Listener { get; set; }

      /// <summary>
      /// The order is fixed as data source, table selection, generating, and the client receives
      /// the step IDs in this order.
      /// </summary>
      public IEnumerable<WizardStep> Steps
      {
        get
        {
          yield return _dataSourceStep;
          yield return _tableSelectionStep;
          yield return _generatingStep;
        }
      }

      public Control WizardControl
      {
        get { return _wizard; }
      }

      protected override void OnInit(EventArgs e)
      {
        base.OnInit(e);
        // Listener is copied once at init, so it must be set on ModelWizard before the control
        // joins the tree, as the outer OnInit's initializer does.
        _dataSourceStep = new DataSourcePanel(_providers) { Listener = Listener };
        _tableSelectionStep = new TableSelectionStep();
        _generatingStep = new GeneratingStep();
      }

      protected override ITemplate GetDefaultTemplate()
      {
        return new UserTemplate(Resources.EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.NewModelWizard.ascx"));
      }

      protected override void InitializeTemplate()
      {
        _wizard = Container.FindControl<HtmlTable>("_wizard");
        var content = Container.FindControl<HtmlTableCell>("_content");
        // If the template has no _content cell, no step is added to the tree.
        if (content != null)
        {
          foreach (WizardStep step in Steps)
          {
            // Every step after the first is hidden with display:none, so only the first shows at
            // the start, provided the cell begins empty.
            if (content.Controls.Count > 0)
            {
              step.Style.Add(HtmlTextWriterStyle.Display, "none");
            }
            content.Controls.Add(step);
          }
        }
      }

      public abstract class WizardStep : TemplatedControl
      {
      }

      /// <summary>
      /// First step: fills the _selector drop-down with one entry per provider, showing the
      /// friendly name with the key as value. Each provider panel goes into a hidden wrapper tagged
      /// cid=key, so each wrapper is paired with its drop-down value through the shared key.
      /// </summary>
      private class DataSourcePanel : WizardStep, IStatusProvider
      {
        private readonly IDictionary<string, ProviderPanel> _providers;

        public IStatusListener Listener { get; set; }

        public DataSourcePanel(IDictionary<string, ProviderPanel> providers)
        {
          if (providers == null)
          {
            throw new ArgumentNullException("providers");
          }
          _providers = providers;
        }

        protected override ITemplate GetDefaultTemplate()
        {
          return new UserTemplate(Resources.EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.DataSourceStep.ascx"));
        }

        protected override void InitializeTemplate()
        {
          var selector = Container.FindControl<DropDownList>("_selector");
          var providersContainer = Container.FindControl<HtmlGenericControl>("_content");
          foreach (var panelData in _providers)
          {
            selector.Items.Add(new ListItem(panelData.Value.ProviderFriendlyName, panelData.Key));
            var panel = panelData.Value;
            // Panels share the wizard's status listener, so their messages reach the same status
            // bar.
            panel.Listener = Listener;
            var width = new Panel { Controls = { panel, }, };
            width.Style.Add(HtmlTextWriterStyle.Display, "none");
            width.AddAttribute("cid", panelData.Key);
            providersContainer.Controls.Add(width);
          }
        }
      }

      /// <summary>
      /// A template-only step whose markup comes wholly from the embedded TableSelectionStep
      /// template.
      /// </summary>
      private class TableSelectionStep : WizardStep
      {
        protected override ITemplate GetDefaultTemplate()
        {
          return new UserTemplate(Resources.EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.TableSelectionStep.ascx"));
        }
      }

      /// <summary>
      /// A template-only step whose markup comes wholly from the embedded GeneratingStep template.
      /// </summary>
      private class GeneratingStep : WizardStep
      {
        protected override ITemplate GetDefaultTemplate()
        {
          return new UserTemplate(Resources.EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.GeneratingStep.ascx"));
        }
      }
    }
  }
}
