/*
 * Runs the runner's self-diagnostics, one public method per checked area, each marked with a
 * DiagnosticTest category, and reports every outcome through DiagAssert with resource-keyed
 * DiagMessage texts. Several checks open a DiagAssert.Record scope and run their steps through
 * DiagAssert.RecordThat inside it, while single checks use DiagAssert.That with a valid and an
 * invalid message. The data-source checks share CreateModelDataProvider, which builds the semantic
 * data provider from reporting configuration and gives it a context holding the caller's auth
 * token. Each stored model is then opened with a connection string built from its id and version.
 */
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Diagnostics;

using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.DataModel.SemanticProvider;
using QuaveRen.Server.Compilation;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Runner.Resources;
using QuaveRen.Server.Scripting;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using GrapeCity.QuaveRen.Configuration;
using GrapeCity.QuaveRen.PageReportModel;
using QuaveRen.Server.Auditing;
using GrapeCity.QuaveRen.Extensibility.Data;
using GrapeCity.QuaveRen.Extensibility.Rendering;
using GrapeCity.QuaveRen.Rendering.Core;
using TeslaDb.Client;

using GrapeCity.QuaveRen.Export.Html.Section;
using GrapeCity.QuaveRen.Export.Html.Web.Section;
using GrapeCity.QuaveRen.Rendering.IO;
using IDataSourceConnectionContext = GrapeCity.QuaveRen.ReportsCore.Data.DataProviders.IDataSourceConnectionContext;
using IDataSourceConnectionProvider = GrapeCity.QuaveRen.ReportsCore.Data.DataProviders.IDataSourceConnectionProvider;

namespace QuaveRen.Server.Runner
{
    /// <summary>
    /// This is where runner self diagnostics are located
    /// </summary>
    public class DiagnosticsFixture
    {
        /// <summary>
        /// Option names joined by BuildConnectionString, giving text such as "Initial Catalog=m1;
        /// Version=4".
        /// </summary>
        private const string InitialCatalogOption = "Initial Catalog";
        private const string VersionOption = "Version";

        /// <summary>
        /// Context handed to the semantic data provider so it can reach storage with the caller's
        /// token.
        /// </summary>
        private sealed class DataSourceContext : IDataSourceConnectionContext, QuaveRen.DataModel.SemanticModeling.Extensibility.IServiceProvider
        {
            public DataSourceContext( string authToken )
            {
                AuthToken = authToken;
            }

            private string AuthToken { get; set; }

            /// <summary>
            /// Answers only requests for IRestStorageClient, creating a new RestStorageClient with
            /// the stored token and the Test audit source on each call; every other type gets null.
            /// </summary>
            public T Get<T>() where T : class
            {
                if (typeof(T) == typeof(IRestStorageClient))
                    return new RestStorageClient(AuthToken, AuditRequestSource.Test) as T;
                return null;
            }
        }

        [DiagnosticTest(Category = Categories.Environment)]
        public void DiagnoseEnvironment()
        {
            // Runtime information is always gathered; the fuller environment diagnosis runs only
            // when EnvironmentFixture.IsServer is false.
            EnvironmentFixture.RuntimeInformation();
            if (!EnvironmentFixture.IsServer)
            {
                EnvironmentFixture.DiagnoseEnvironment();
            }
        }

        [DiagnosticTest(Category = Categories.Custom)]
        public void User()
        {
            // The two arguments are resource keys for the description and information texts of
            // this check.
            EnvironmentFixture.CurrentUser("RunnerUserDescription", "RunnerUserInformation");
        }

        [DiagnosticTest(Category = Categories.Custom)]
        public void Log()
        {
            // Log information is gathered relative to the process's current working directory.
            EnvironmentFixture.GatherLogInformation("RunnerLogDescription", Environment.CurrentDirectory);
        }

        [DiagnosticTest(Category = Categories.Custom)]
        public void DiagnoseWindowsServicesEnvironment()
        {
            // Nothing is reported when IsServer is true; when IsAgent is false a warning is
            // recorded instead of running the service checks.
            if (EnvironmentFixture.IsServer)
                return;
            if (EnvironmentFixture.IsAgent)
            {
                EnvironmentFixture.DiagnoseWindowsServicesEnvironment();
            }
            else
            {
                DiagAssert.Warning(DiagMessage.Create("WindowsServicesNotAccessible"), DiagMessage.Create("Agent_WindowsServicesNotAccessibleInfo", "QuaveRen 12 Agent"));
            }
        }

        /// <summary>
        /// Checks whether storage connection is valid
        /// </summary>
        /// <param name="authToken"> string representing authorization token </param>
        [DiagnosticTest(Category = Categories.Storage, AreParametersRequired = true)]
        public void DiagnoseStorage(string authToken)
        {
            // Stays null if opening the session throws, which makes the accessibility check below
            // skip.
            DocumentSession session = null;

            // STORAGE CLIENT AUTHORIZATION
            DiagAssert.RecordThat(() =>
            {
                // Opens a storage document session with the given token, routing REST error
                // payloads to RestErrorHandler.ErrorCodeHandle.
                var clientSession =
                    DocumentSession.Open(new Action<Newtonsoft.Json.Linq.JObject>(RestErrorHandler.ErrorCodeHandle),
                        authToken, "storage", null) as DocumentSession;
                session = clientSession;
            }, DiagMessage.Create("Agent_StorageClientInitializationError"),
                DiagMessage.Create("Agent_StorageClientInitializationErrorInfo"));

            // STORAGE ACCESIBILITY
            if (session != null)
            {
                // Run only after a session was obtained; the failure message names the session's
                // endpoint, formatted with the invariant culture.
                DiagAssert.RecordThat(() =>
                {
                    // Only whether reading the report collection's count throws matters; the value
                    // itself is discarded.
                    var sessionData = session.GetCollection<Documents.Report>().Count;
                },
                    DiagMessage.Create("StorageNotAccesible",
                        Convert.ToString(session.Endpoint, CultureInfo.InvariantCulture)),
                    DiagMessage.Create("StorageNotAccesibleInfo"));
            }
        }

        /// <summary>
        /// Checks whether runner assemblies configuration is the same as assemblies located in the executing folder
        /// </summary>
        [DiagnosticTest(Category = Categories.Assemblies)]
        public void DiagnoseAssemblies()
        {
            // The embedded Assemblies resource lists one full assembly name per line.
            using (var reader = new StringReader(Resources.Configuration.Assemblies))
            {
                // Each listed assembly is looked for beside the executing assembly.
                var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location ?? string.Empty);
                var assemblyName = reader.ReadLine();
                // The loop ends at the end of the text or at the first empty line, so entries
                // after a blank line are not checked.
                while (!string.IsNullOrEmpty(assemblyName))
                {
                    var name = new AssemblyName(assemblyName);
                    var file = new FileInfo(Path.Combine(directory, name.Name + ".dll"));
                    // Any exception from this entry is swallowed, and the loop goes on to the next
                    // line.
                    try
                    {
                        using (DiagAssert.Record(DiagMessage.Create("Agent_AssemblyValid",name.Name,
                            Convert.ToString(name.Version)),
                        DiagMessage.Create("Agent_AssemblyValidInfo")))
                        {
                        
                            // Checks run in order: the file exists, its assembly name can be read,
                            // and that name matches the configured one.
                            DiagAssert.RecordThat(file.Exists, DiagMessage.Create("AssemblyNotExist", name.Name, file.FullName),
                                DiagMessage.Create("Agent_AssemblyNotExistInfo"));

                            AssemblyName actualName = null;
                            // AssemblyName.GetAssemblyName reads the name from the file's metadata
                            // without loading the assembly into the process.
                            DiagAssert.RecordThat(() => actualName = AssemblyName.GetAssemblyName(file.FullName),
                                DiagMessage.Create("AssemblyNotLoadable", name.Name, file.FullName),
                                DiagMessage.Create("Agent_AssemblyNotLoadableInfo"));
                            // Full names are compared, so version, culture and public key token
                            // must all match, not only the simple name.
                            DiagAssert.RecordThat(name.FullName == actualName.FullName,
                                DiagMessage.Create("AssemblyDiffer", name.FullName, actualName.FullName,
                                        file.FullName),
                                DiagMessage.Create("Agent_AssemblyDifferInfo"));
                        }
                    }
                    catch
                    {
                        /* ignored */
                    }
                    
                    // Advances to the next configured name; a null at end of text also ends the
                    // loop.
                    assemblyName = reader.ReadLine();
                }
            }
        }

        /// <summary>
        /// Checks the creation of the provider 
        /// </summary>
        [DiagnosticTest(Category = Categories.SystemConfiguration)]
        public void DiagnoseModelDataProvider()
        {
            // DYNAMIC OR SEMANTIC DATA PROVIDER CREATE
            DiagAssert.That(CreateModelDataProvider(null) != null,
                DiagMessage.Create("ModelDataProviderValid"),
                DiagMessage.Create("ModelDataProviderNotValid"),
                DiagMessage.Create("ModelDataProviderInfo"));
        }

        /// <summary>
        /// Checks models (relational)
        /// </summary>
        /// <param name="authToken"> string representing authorization token </param>
        [DiagnosticTest(Category = Categories.SystemConfiguration, AreParametersRequired = true)]
        public void DiagnoseModels(string authToken)
        {
            // The provider gets the caller's token so its context can hand out an authorised
            // storage client.
            var dataProvider = CreateModelDataProvider(authToken);
            // One valid or invalid message is reported per stored model, named by the model.
            foreach (var document in Storage.SelectModels(authToken))
            {
                var modelName = document.Value.Name;
                var modelId = document.Value.Id;
                var modelVersion = document.Version;

                // SEMANTIC DATA MODEL CONNECTION STRING BUILD & CONNECTION
                DiagAssert.That(() =>
                    {
                        // The connection is disposed after Open, so a successful open is the whole
                        // test.
                        using (var conn = dataProvider.CreateConnection())
                        {
                            // For example id "m1" at version 4 gives "Initial Catalog=m1;
                            // Version=4".
                            conn.ConnectionString = BuildConnectionString(modelId, modelVersion);
                            conn.Open();
                        }
                    },
                    DiagMessage.Create("SMConnectionValid", modelName),
                    DiagMessage.Create("SMConnectionNotValid", modelName),
                    DiagMessage.Create("SMConnectionInfo"));
            }
        }
        /// <summary>
        /// Checks SMTP keys;
        /// Checks correct connection to SMTP sever, Sender and recipient addresses, etc.
        /// </summary>
        [DiagnosticTest(Category = Categories.ServerConfiguration, AreParametersRequired = true)]
        public void AgentSmtpTest(string currentUserEmail, IConfiguration configuration)
        {
            MailAddress recipient;
            // With no recipient the check only records an information message and sends nothing.
            if (String.IsNullOrEmpty(currentUserEmail))
            {
                DiagAssert.Information(DiagMessage.Create("SMTPRecipientNotSpecified"), DiagMessage.Create("SMTPRecipientNotSpecifiedInfo"), "e17001");
                return;
            }
            // The MailAddress constructor throws FormatException for malformed text, which is
            // reported as a warning before any send is tried.
            try
            {
                recipient = new MailAddress(currentUserEmail);
            }
            catch (Exception)
            {
                DiagAssert.Warning(DiagMessage.Create("SMTPRecipientBadFormat", currentUserEmail), DiagMessage.Create("SMTPRecipientBadFormatInfo"), "e17001");
                return;
            }
            // The send below is recorded under this heading, which names the recipient.
            using (DiagAssert.Record(DiagMessage.Create("SMTPValid", currentUserEmail), DiagMessage.Create("SMTPInfo"))) {
                // SEND EMAIL TO VERIFY CONNECTION TO SMTP SERVER
                DiagAssert.RecordThat(
                    () =>
                    {
                        // Reads the base addresses of the WCF host serving the current call and
                        // lists them in the message body, so the recipient can see which node sent
                        // the test mail.
                        String nodes = String.Join(", ", OperationContext.Current.Host.BaseAddresses.Select(x => x.ToString()).ToArray());
                        using (var message = new MailMessage())
                        {
                            message.To.Add(recipient);
                            message.Subject = SR.Smtp_SampleMessageSubject;
                            message.Body = String.Format(SR.Smtp_SampleMessageBody, nodes);
                            // The SmtpService is built from the Smtp configuration section, and
                            // any exception from sending is recorded as SMTPNotValid.
                            new SmtpService(configuration.Get(ConfigurationSection.Smtp)).Send(message);
                        }
                    },
                    DiagMessage.Create("SMTPNotValid", currentUserEmail), DiagMessage.Create("SMTPNotValidInfo"), "e17001");
            }
        }

        /// <summary>
        /// Checks sandbox configuration
        /// </summary>
        [DiagnosticTest(Category = Categories.SystemConfiguration)]
        public void DiagnoseSandboxConfig()
        {
            // Checks the sandbox configuration file used by ExecutorPool.
            EnvironmentFixture.TestConfig(ExecutorPool.SandboxConfigFile);
        }

        // -----------------------------------------------------------
        // Support
        // -----------------------------------------------------------

        private static DataProviderFactory CreateModelDataProvider(string authToken)
        {
            // Reads the data providers registered in the reporting configuration.
            var config = new ReportingConfiguration(new ConfigurationProvider());

            // Takes the first provider whose invariant name is "SemanticDP", loads its type by
            // assembly-qualified name and creates it with its parameterless constructor; the
            // result is null when no such provider is registered.
            var factory = config.DataProviders.Cast<GrapeCity.BI.Data.DataProviders.DataProviderInfo>()
                .Where(provider => provider.InvariantName == "SemanticDP")
                .Select(provider => Type.GetType(provider.AssemblyQualifiedName))
                .Select(factoryType => (DataProviderFactory) Activator.CreateInstance(factoryType)).FirstOrDefault();

            // Only factories implementing IDataSourceConnectionProvider get the token context;
            // DiagnoseModelDataProvider passes a null token, so it tests creation only.
            if (factory is IDataSourceConnectionProvider dataSourceConnectionProvider)
            {
                dataSourceConnectionProvider.DataSourceConnectionContext = new DataSourceContext(authToken);
            }
            return factory;
        }

        private static string BuildConnectionString(string modelId, int version)
        {
            // Builds the Initial Catalog and Version pair that DiagnoseModels opens, one per
            // model.
            return $"{InitialCatalogOption}={modelId}; {VersionOption}={version}";
        }
    }
}
