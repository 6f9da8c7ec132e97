/*
 * Lets an administrator point auditing at a relational database, keep it switched on or off, and
 * set how many days records are kept. Connect checks the day count and the license, saves the
 * settings, and then checks the target database's schema. If only tables are missing, it returns
 * true so the caller can confirm. CreateAuditDatabaseSchema then applies the schema to the saved
 * connection, generates the audit semantic model and deploys the built-in reports. ToggleAuditing
 * flips the saved flag and adds or removes a daily cleanup policy. OnInit creates the child
 * controls and dialogs that RenderScript later reads, so it must run first.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.XPath;
using System.Globalization;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Management.Controls.CallbackContract;
using QuaveRen.Server.Management.Controls.Connection;
using QuaveRen.Server.Management.Servicing;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Remoting.Extensions;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using TeslaDb.Linq;
using QuaveRen.Server.Share;
using QuaveRen.Server.Validation;
using QuaveRen.DataProvider.Handlers.Builders;
using QuaveRen.Server.Implementation;
using Implementation = QuaveRen.Server.Implementation;
using DataSource = QuaveRen.DataModel.SemanticModeling.Definition.DataSource;
using SemanticModelDefinition = QuaveRen.DataModel.SemanticModeling.SemanticModelDefinition;
using ValidationException = QuaveRen.Server.Errors.ValidationException;
using Schedule = QuaveRen.Server.Remoting.Controller.Schedule;
using RecurrenceSet = QuaveRen.Server.Remoting.Controller.RecurrenceSet;
using RecurrenceRule = QuaveRen.Server.Remoting.Controller.RecurrenceRule;

#endregion

namespace QuaveRen.Server.Management.Controls {
  [ToolboxItem(false)]
  public sealed class AuditConfigurationControl : CommandBasedCallbackableControl, INamingContainer, IStatusProvider {
      private const string AuditDatabaseName = "Audit";
      private const string UnknownUserName = "unknown";

      /// <summary>
      /// Candidate panels keyed by provider name. ProviderPanels keeps only the keys that the data
      /// provider registry also reports as available.
      /// </summary>
      private readonly IDictionary<string, ProviderPanel> _builtInDataProviders = new Dictionary<string, ProviderPanel> {
        {"SQLCLIENT", new MsSqlPanel()},
        {"MYSQL", new MySqlPanel()},
        {"ORACLE", new OraclePanel()},
        {"POSTGRESQL", new PostgreSqlPanel()},
        {"CTREE", new CtreeAcePanel()},
      };


      /// <summary>
      /// Filled lazily by ProviderPanels. RenderScript and the ConnectionStringDialog construction
      /// read this field directly. They rely on OnInit having read ProviderPanels first, which
      /// happens when the AuditConfigurationContent constructor arguments are evaluated.
      /// </summary>
      private IDictionary<string, ProviderPanel> _providerPanels;
      private ConnectionStringDialog _connectionStringDialog;
      /// <summary>
      /// Cached after the first successful read. It stays null while no IConfiguration service is
      /// registered, so the getter tries again on every access until one appears.
      /// </summary>
      private AuditConfiguration _auditConfiguration;
      private ConfirmationDialog _createAuditDatabaseConfirmationDialog;

      /// <summary>
      /// A static constructor runs once per application domain, so StatusListenerState is
      /// registered a single time before any instance is used.
      /// </summary>
      static AuditConfigurationControl() {
          CallbackResult.RegisterKnownType<StatusListenerState>();
      }

      private IDictionary<string, ProviderPanel> ProviderPanels {
          get {
              // The dictionary is built on first access and then reused for the life of this
              // control instance. The registry is not consulted again.
              if (_providerPanels == null) {

                  _providerPanels = new Dictionary<string, ProviderPanel>();
                  var supportedProviders = DataProviderRegistry.GetAvailableProviderFactories()
                      .Where(x => _builtInDataProviders.ContainsKey(x.Key));
                  foreach (var provider in supportedProviders) {
                      _providerPanels.Add(provider.Key, _builtInDataProviders[provider.Key]);
                  }
              }
              return _providerPanels;
          }
      }

      private AuditConfiguration AuditConfig {
          get {
              if (_auditConfiguration == null) {
                  var configuration = ServiceFactory.Instance.Get<IConfiguration>();
                  if (configuration != null) {
                      _auditConfiguration = new AuditConfiguration(configuration);
                  }
              }
              return _auditConfiguration;
          }
      }

      /// <summary>
      /// Resolved from the service factory on every access rather than cached.
      /// </summary>
      private IAuditingService AuditingService {
          get { return ServiceFactory.Instance.Get<IAuditingService>(); }
      }

      #region Remote instance methods

      /// <summary>
      /// Returns true only when every schema validation error is a missing table, meaning the
      /// schema can be created after confirmation. Returns false when the schema is already valid.
      /// For example, two missing tables give true, while one missing column throws an exception
      /// that lists only the non-missing-table errors.
      /// </summary>
      [Command]
      [return: CommandParameter("needsConfirmation")]
      public bool Connect(string expiresAfter, string connectionString) {
          int expiresAfterInDays;
          // For example, "30" parses to 30 days, while "30.5" or an empty string throws. Negative
          // whole numbers are accepted here.
          if (!int.TryParse(expiresAfter, out expiresAfterInDays)) {
              throw new Exception("The number of days to store auditing information is invalid.");
          }

          // Only Invalid and Expired block the connection; any other status falls through.
          switch (GetLicenseStatus()) {
              case LicenseStatus.Invalid:
                  throw new InformationException(SR.AuditConfigurationControl_NoLicense);
              case LicenseStatus.Expired:
                  throw new InformationException(SR.AuditConfigurationControl_LicenseExpired);
          }

          IDictionary<string, string> connectionOptions;
          // The provider is taken from the full string including its provider part. The returned
          // options are not used in this method.
          var provider = QuaveRen.Server.Management.Servicing.GeneratorFactory.ResolveProvider(connectionString, out connectionOptions);
          var pureConnectionString = GetPureConnectionString(connectionString);

          var modelRequried = pureConnectionString != AuditConfig.ConnectionString;

          AuditConfig.IsTurnedOn = true;
          AuditConfig.ExpiresAfter = expiresAfterInDays;
          AuditConfig.DataProvider = provider;
          AuditConfig.ConnectionString = pureConnectionString;

          // Saved before the schema is checked, so the new settings and the turned-on flag persist
          // even if validation later throws.
          AuditConfig.Save();

          var schema = AuditDatabaseSchemaFactory.CreateSchema(provider);
          // The data source receives the full string with its provider part, unlike the stored
          // configuration, which keeps only the stripped one.
          var dataSource = new RelationalDataSource("audit", provider, connectionString);
          IEnumerable<AuditDatabaseSchema.AuditSchemaValidationError> valiationErrors;

          using (IDbConnection connection = dataSource.CreateConnection()) {
              connection.Open();
              // ToList forces every error to be read while the connection is still open.
              valiationErrors = schema.Validate(connection).ToList();
              connection.Close();
          }

          if (valiationErrors.Any()) {
              ////Database is empty. Audit schema can be applied to it.
              if (valiationErrors.All(x => x is AuditDatabaseSchema.MissingTableValidationError)) {
                  // Model generation and report deployment are skipped here; they happen in
                  // CreateAuditDatabaseSchema.
                  return true;
              }

              ////Improper schema is applied to database.
              throw new Exception(valiationErrors.Where(x => !(x is AuditDatabaseSchema.MissingTableValidationError))
                      .Select(GetValidationMessage).Aggregate((curr, next) => curr + Environment.NewLine + next));
          }

          if (modelRequried) {
              GenerateModel(dataSource);
          }
          // Reports whose names already exist in storage are left untouched.
          DeployReports();
          return false;
      }

      /// <summary>
      /// Uses the provider and the stripped connection string saved by Connect. Unlike Connect, it
      /// always regenerates the model.
      /// </summary>
      [Command]
      public void CreateAuditDatabaseSchema() {
          var schema = AuditDatabaseSchemaFactory.CreateSchema(AuditConfig.DataProvider);
          var dataSource = new RelationalDataSource("audit", AuditConfig.DataProvider,
              AuditConfig.ConnectionString);

          using (IDbConnection connection = dataSource.CreateConnection()) {
              connection.Open();
              schema.Apply(connection);
              connection.Close();
          }

          GenerateModel(dataSource);
          DeployReports();
      }

      /// <summary>
      /// The same lambda runs before and after the change and logs only while auditing is on, so a
      /// real change writes one record. Turning off is logged by the first call, while the flag is
      /// still on. Turning on is logged by the second call. A call of on while already on logs
      /// twice, and off while already off logs nothing.
      /// </summary>
      [Command]
      public void ToggleAuditing(bool isTurnedOn) {
          Action logToggleAuditing = () => {
              if (!AuditConfig.IsTurnedOn) {
                  return;
              }

              // The audit record's user is null when there is no logged-in membership user.
              MembershipUser user = Membership.GetUser();
              AuditingService.Log(new AuditRecord {
                  Id = Guid.NewGuid().ToString(),
                  OperationContext = new ServiceOperationContext {
                      ActionType = AuditActionType.ToggleAuditing,
                      Details = String.Format("Turned {0}", isTurnedOn ? "ON" : "OFF"),
                      RequestSource = AuditRequestSource.Management,
                      User = (user != null) ? user.UserName : null
                  }
              });
          };

          logToggleAuditing.Invoke();

          // Persisted before the policy change, so the flag stays saved if inserting or removing
          // the policy throws.
          AuditConfig.IsTurnedOn = isTurnedOn;
          AuditConfig.Save();

          if (isTurnedOn) {
              InsertCleanupPolicy();
          }
          else {
              RemoveCleanupPolicy();
          }

          logToggleAuditing.Invoke();
      }


      #endregion


      #region Client properties

      [ClientProperty("StatusListener")]
      public IStatusListener Listener { get; set; }

      #endregion


      #region TemplatedControl implementation

      protected override string ResourceScript {
        get { return "QuaveRen.Server.Management.Resources.Scripts.AuditConfigurationControl.js"; }
      }

      /// <summary>
      /// Turns the saved connection string back into the form shown by the matching provider panel.
      /// It then emits a client initialize call carrying the panels, the dialogs and the current
      /// provider.
      /// </summary>
      protected override void RenderScript() {
          base.RenderScript();
          string connectionString = string.Empty;
          var providerChanged = string.Empty;
          if (!string.IsNullOrEmpty(AuditConfig.DataProvider) && !string.IsNullOrEmpty(AuditConfig.ConnectionString)) {
              IDictionary<string, string> connectionOptions;
              // Only the parsed options are used; the resolved provider returned here is
              // discarded.
              Servicing.GeneratorFactory.ResolveProvider(AuditConfig.ConnectionString, out connectionOptions);

              // Indexed directly, so a saved provider missing from the supported panels throws
              // KeyNotFoundException.
              ProviderPanel connectionStringProvider = _providerPanels[AuditConfig.DataProvider];
              connectionStringProvider.Parse(connectionOptions, out connectionString, out providerChanged);
          }
          // Each provider becomes an object with its key as name and its panel's client expression
          // as value.
          MethodInvoke method = this.ToExpression().Invoke("initialize", new Obj {
              Fields =
                {
                  {
                      "providers", new JsArray(_providerPanels.Select(x => new Obj {Fields = {
                        { "name", new Const { Type = typeof(string), Value = x.Key } },
                        { "value", x.Value.ToExpression() },
                      }
                      }).ToArray())
                  },
                  {"confirmationDialog", new Const { Type = typeof(string), Value = _createAuditDatabaseConfirmationDialog.InstanceName }},
                  { "provider", new Const { Type = typeof(string), Value = AuditConfig.DataProvider ?? string.Empty } },
                  { "connectionStringDialog", _connectionStringDialog.ToExpression() },
                  { "connectionString", new Const { Type = typeof(string), Value = connectionString } },
                }
          });

          // The key includes the instance name, so each instance registers its own block.
          // ClientScriptManager ignores a repeated registration with the same type and key.
          Page.ClientScript.RegisterClientScriptBlock(GetType(), this.InstanceName + "_initialize", ScriptWriter.Write(method), true);
          ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
    }

      protected override void OnInit(EventArgs e) {
          base.OnInit(e);

          // The same StatusBar serves as this control's listener and is placed into the template
          // by the content control.
          StatusBar statusBar = new StatusBar() { State = StatusListenerState.None };
          Listener = statusBar;
          this.Controls.Add(new AuditConfigurationContent(ProviderPanels, AuditConfig, statusBar) {
              Listener = this.Listener
          });

          _createAuditDatabaseConfirmationDialog = new ConfirmationDialog();
          _createAuditDatabaseConfirmationDialog.Height = 170;
          this.Controls.Add(_createAuditDatabaseConfirmationDialog);
          _connectionStringDialog = new ConnectionStringDialog(_providerPanels);
          this.Controls.Add(_connectionStringDialog);
      }

      #endregion


      #region Data model

      /// <summary>
      /// The model always uses the fixed audit model id and is stored with overwrite allowed.
      /// Whether the model existed beforehand only chooses the update or new commit message.
      /// Non-fatal validation errors are swallowed; fatal ones are rethrown as one message joined
      /// with line breaks.
      /// </summary>
      private static void GenerateModel(DataSource dataSource) {
          Guid modelId = AuditConfiguration.SemanticModelId;
          var modelAlreadyExists = SemanticModelStorageDataSource.Select(modelId.ToString()) != null;

          var generator = new AuditSemanticModelGenerator(modelId);
          var model = generator.Generate(dataSource);
          var document = new SemanticModelDefinition(model);
          using (var ms = new System.IO.MemoryStream()) {
              document.Save(ms);
              MembershipUser user = Membership.GetUser();
              // Falls back to the "unknown" name when no membership user is logged in.
              var responsible = user != null ? user.UserName : UnknownUserName;
              var commit = String.Format(
                  modelAlreadyExists
                      ? SR.AuditConfigurationControl_UpdateAuditDatabaseComment
                      : SR.AuditConfigurationControl_NewAuditDatabaseComment, responsible);

              try {
                  // A null envelope skips the sharing step.
                  var modelEnvelope = SemanticModelStorageDataSource.InsertDataModel(modelId.ToString(), AuditDatabaseName, ms.ToArray(), commit, OverwriteBehavior.Allow);
                  if (modelEnvelope != null) {
                      var session = ServiceFactory.Get<IDocumentSession>();
                      ////model and reports need to be accessible by all users
                      AclHelpers.Unshare<Model>(session, modelEnvelope.Id);
                  }
              }
              catch (ValidationException e) {
                  if (e.Result.HasFatalErrors) {
                      throw new Exception(string.Join("<br>", e.Result.Errors.ToArray()));
                  }
              }
          }
      }

      /// <summary>
      /// Each built-in report is deployed independently; an exception from one stops the rest of
      /// the loop.
      /// </summary>
      private static void DeployReports() {
          foreach (var report in BuiltinReports) {
              DeployReport(report);
          }
      }

      /// <summary>
      /// Reports are matched by name only. An existing report with that name is never replaced,
      /// even if its content differs.
      /// </summary>
      private static void DeployReport(KeyValuePair<Report, byte[]> report) {
          var session = ServiceFactory.Get<IDocumentSession>();
          var reports = session.GetCollection<Report>();

          var dbReport = reports.FirstOrDefault(r => r.Name == report.Key.Name);
          if (dbReport != null) {
              return;
          }

          string insertedReportId;
          StorageDataSource.InsertReport(report.Key.Name, report.Value, out insertedReportId, false);
          if (insertedReportId != null) {
              //// Model and reports need to be accessible by all users.
              AclHelpers.Unshare<Report>(session, insertedReportId);
          }
      }

      /// <summary>
      /// The error subtypes are tested in turn and each is formatted with its own resource string.
      /// Any other subtype throws NotSupportedException, which in Connect escapes in place of the
      /// combined message.
      /// </summary>
      private static string GetValidationMessage(AuditDatabaseSchema.AuditSchemaValidationError validationError) {
          var missingTableError = validationError as AuditDatabaseSchema.MissingTableValidationError;
          if (missingTableError != null) {
              return string.Format(SR.AuditDatabaseSchema_MissingTableError, missingTableError.TableName);
          }

          var missingColumnError = validationError as AuditDatabaseSchema.MissingColumnValidationError;
          if (missingColumnError != null) {
              return string.Format(SR.AuditDatabaseSchema_MissingColumnError, missingColumnError.ColumnName, missingColumnError.TableName);
          }

          var columnDataTypeMistmatchError = validationError as AuditDatabaseSchema.ColumnDataTypeMistmatchValidationError;
          if (columnDataTypeMistmatchError != null) {
              return string.Format(SR.AuditDatabaseSchema_ColumnDataTypeMistmatchError, columnDataTypeMistmatchError.ColumnName, columnDataTypeMistmatchError.TableName,
                  columnDataTypeMistmatchError.ExpectedType, columnDataTypeMistmatchError.ActualType);
          }

          var columnSizeMistmatchError = validationError as AuditDatabaseSchema.ColumnSizeMistmatchValidationError;
          if (columnSizeMistmatchError != null) {
              return string.Format(SR.AuditDatabaseSchema_ColumnSizeMistmatchError, columnSizeMistmatchError.ColumnName, columnSizeMistmatchError.TableName,
                  columnSizeMistmatchError.ExpectedSize, columnSizeMistmatchError.ActualSize);
          }

          throw new NotSupportedException("validationError");
      }

      #endregion


      #region Other methods

      /// <summary>
      /// The stored policy id makes this idempotent: a second turn-on does nothing while an id is
      /// saved.
      /// </summary>
      private void InsertCleanupPolicy() {
          if (!String.IsNullOrEmpty(AuditConfig.CleanupPolicyId)) {
              return;
          }
          // The recurrence starts from today's local date.
          var policy = new Policy {
              PolicyType = PolicyType.Schedule,
              Name = "Auditing database cleanup",
              Schedule = new Schedule {
                  Enabled = true,
                  RecurrenceSet = new RecurrenceSet {
                      ExceptionDates = new DateTime[] {},
                      RecurrenceDates = new DateTime[] {},
                      ExceptionRules = new RecurrenceRule[] {},
                      StartDate = DateTime.Now.Date,
                      RecurrenceRules = new [] {
                      new RecurrenceRule {
                        // An interval of 1 with daily frequency means the cleanup task runs once
                        // every day.
                        Frequency = Frequency.Daily,
                        Interval = 1
                      }
                    }
                  }
              },
              JournalEntry = new JournalEntryTemplate {
                  Priority = JournalEntryPriority.Low,
                  Job =
                      new Implementation.Job(new[] {new AuditDatabaseCleanupTask()}).ToDataContract()
              }
          };

          // Close is called on success. On any failure, Abort tears the channel down instead,
          // because closing a faulted channel can itself throw, and then the original exception is
          // rethrown.
          using (var client = ServiceFactory.Get<IControllerServiceChannel>()) {
              try {
                  string userToken = AuthImpl.GetAdminToken();
                  // Saving the id lets later calls skip insertion or find the policy to delete.
                  AuditConfig.CleanupPolicyId = client.InsertPolicy(userToken, policy).ToString();
                  AuditConfig.Save();
                  client.Close();
              }
              catch (Exception) {
                  client.Abort();
                  throw;
              }
          }
      }

      /// <summary>
      /// Does nothing when no policy id is stored.
      /// </summary>
      private void RemoveCleanupPolicy() {
          if (String.IsNullOrEmpty(AuditConfig.CleanupPolicyId)) {
              return;
          }

          using (var client = ServiceFactory.Get<IControllerServiceChannel>()) {
              try {
                  var userToken = AuthImpl.GetAdminToken();
                  // The Guid constructor throws FormatException if the stored id is not a valid
                  // GUID.
                  client.DeletePolicy(userToken, new Guid(AuditConfig.CleanupPolicyId));

                  // Cleared only after the delete succeeds, so a failed delete keeps the id for a
                  // later attempt.
                  AuditConfig.CleanupPolicyId = null;
                  AuditConfig.Save();
                  client.Close();
              }
              catch (Exception) {
                  client.Abort();
                  throw;
              }
          }
      }

      /// <summary>
      /// Removes the provider part by dropping everything up to and including the first semicolon
      /// after "provider", matched case-insensitively. For example,
      /// "Provider=MYSQL;Server=x;Database=y" becomes "Server=x;Database=y". With no semicolon
      /// after it, j is -1 and Substring(0) returns the whole string.
      /// </summary>
      static string GetPureConnectionString(string connectionString) {
          var i = connectionString.IndexOf("provider", StringComparison.InvariantCultureIgnoreCase);
          if (i < 0) {
              return connectionString;
          }

          var j = connectionString.IndexOf(';', i);
          return connectionString.Substring(j + 1);
      }

      /// <summary>
      /// Shared by all instances. It is built once on first use and has no locking.
      /// </summary>
      static IEnumerable<KeyValuePair<Report, byte[]>> _builtinReports;

      static IEnumerable<KeyValuePair<Report, byte[]>> BuiltinReports {
          get {
              if (_builtinReports != null) {
                  return _builtinReports;
              }

              // Keyed by Report object, so both entries stay distinct regardless of their names.
              // The report names come from resource strings, read at the time the cache is first
              // built.
              var builtinReportData = new Dictionary<Report, byte[]>{
                {
                    new Report() {
                        Name = SR.AuditingActivitySummaryReportName,
                        ModelId = AuditConfiguration.SemanticModelId.ToString(),
                        ModelVersion = 1
                    },
                    QuaveRen.Server.Management.Resources.AuditReports.Auditing_Activity_Summary
                },
                {
                    new Report() {
                        Name = SR.AuditingAccessSummaryReportName,
                        ModelId = AuditConfiguration.SemanticModelId.ToString(),
                        ModelVersion = 1
                    },
                    QuaveRen.Server.Management.Resources.AuditReports.Auditing_Access_Summary
                },
            };
              _builtinReports = builtinReportData;

              return builtinReportData;
          }
      }

      /// <summary>
      /// A missing license manager is treated the same as an invalid license.
      /// </summary>
      static LicenseStatus GetLicenseStatus() {
          ILicenseManager licenseManager = ServiceFactory.Instance.Get<ILicenseManager>();
          if (licenseManager == null) {
              return LicenseStatus.Invalid;
          }

          return licenseManager.GetLicenseStatus(SubjectFactory.GetControllerId());
      }

      #endregion


      /// <summary>
      /// Fills the embedded template with the current settings, the status bar and one hidden panel
      /// per supported provider.
      /// </summary>
      private sealed class AuditConfigurationContent : TemplatedControl, IStatusProvider {
          private readonly IDictionary<string, ProviderPanel> _panels;
          private readonly AuditConfiguration _auditConfig;
          private readonly StatusBar _statusBar;

          public AuditConfigurationContent(IDictionary<string, ProviderPanel> panels, AuditConfiguration auditConfig, StatusBar statusBar) {
              _panels = panels;
              _auditConfig = auditConfig;
              _statusBar = statusBar;
          }

          public IStatusListener Listener { get; set; }

          protected override ITemplate GetDefaultTemplate() {
              return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.AuditConfiguration.ascx"));
          }

          protected override void InitializeTemplate() {
              HtmlGenericControl helpHolder = this.Container.FindControl<HtmlGenericControl>("_helpHolder");
              // The template's own help markup, trimmed, is inserted into the localized help text.
              helpHolder.InnerHtml = string.Format(SR.AuditSettingsControl_Help, helpHolder.InnerHtml.Trim());

              CheckBox isEnabled = this.Container.FindControl<CheckBox>("_isEnabled");
              isEnabled.Checked = this._auditConfig.IsTurnedOn;

              TextBox expiresAfter = this.Container.FindControl<TextBox>("_expiresAfter");
              // Formatted with the invariant culture, so no culture-specific characters appear in
              // the day count.
              expiresAfter.Text = this._auditConfig.ExpiresAfter.ToString(CultureInfo.InvariantCulture);

              HtmlGenericControl statusBarHolder = this.Container.FindControl<HtmlGenericControl>("_statusBarHolder");
              statusBarHolder.Controls.Add(this._statusBar);

              DropDownList providerSelector = this.Container.FindControl<DropDownList>("_providerSelector");
              HtmlGenericControl providerPanelContent = this.Container.FindControl<HtmlGenericControl>("_providerPanelContent");

              foreach (var item in _panels) {
                  var panel = item.Value;
                  // Busy indicators are scoped to this content's client element.
                  panel.BusyIndicatorContainerSelector = "#" + this.ClientID;
                  panel.Listener = this.Listener;

                  providerSelector.Items.Add(new ListItem(panel.ProviderFriendlyName, item.Key));

                  // Each panel is wrapped in a hidden container whose cid attribute matches the
                  // provider key used as the drop-down value.
                  var panelOuter = new Panel() { Controls = { panel } };
                  panelOuter.Style.Add(HtmlTextWriterStyle.Display, "none");
                  panelOuter.AddAttribute("cid", item.Key);
                  providerPanelContent.Controls.Add(panelOuter);
              }
          }

      }

  }
}
