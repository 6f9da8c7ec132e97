/*
 * Runs the runner's self-checks and reports each outcome through DiagAssert messages. Most tests
 * hand off to EnvironmentFixture helpers, and the rest probe a dependency directly: storage,
 * assemblies on disk, the semantic model provider and SMTP delivery. The storage, model and SMTP
 * tests need values from the caller, such as an auth token or an e-mail address. Both model tests
 * share CreateModelDataProvider, which loads the configured semantic provider and gives it a
 * DataSourceContext so it can reach storage with the caller's token. BuildConnectionString then
 * turns each model's id and version into the string that the probe opens.
 */
using System;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Diagnostics;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Runner.Resources;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using GrapeCity.QuaveRen.Configuration;
using GrapeCity.QuaveRen.Extensibility.Data;
using GrapeCity.QuaveRen.ReportsCore.Data.DataProviders;
using GrapeCity.BI.Data.DataProviders;
using TeslaDb.Client;
using MailAddress = System.Net.Mail.MailAddress;
using MailMessage = System.Net.Mail.MailMessage;

namespace QuaveRen.Server.Runner
{
	/// <summary>
	/// Diagnostic tests run by the runner process; each public method marked DiagnosticTest records
	/// its outcome through DiagAssert instead of throwing.
	/// </summary>
	public class DiagnosticsFixture
	{
		[DiagnosticTest(Category = Categories.Environment)]
		public void DiagnoseEnvironment()
		{
			// Runtime details are recorded in every process, but the wider environment check is
			// skipped on a server.
			EnvironmentFixture.RuntimeInformation();
			if (!EnvironmentFixture.IsServer)
			{
				EnvironmentFixture.DiagnoseEnvironment();
			}
		}

		[DiagnosticTest(Category = Categories.ProductRegistry)]
		public void User()
		{
			EnvironmentFixture.CurrentUser("RunnerUserDescription", "RunnerUserInformation");
		}

		[DiagnosticTest(Category = Categories.ProductRegistry)]
		public void Log()
		{
			// The runner's current working directory is the only location passed for log
			// gathering, so the result depends on how the process was started.
			EnvironmentFixture.GatherLogInformation("RunnerLogDescription", new[] { Environment.CurrentDirectory });
		}

		[DiagnosticTest(Category = Categories.ProductRegistry)]
		public void DiagnoseWindowsServicesEnvironment()
		{
			// There are three outcomes: a server records nothing here, an agent runs the full
			// Windows services check, and any other host only gets a warning that the services
			// cannot be reached.
			if (EnvironmentFixture.IsServer)
				return;

			if (EnvironmentFixture.IsAgent)
			{
				EnvironmentFixture.DiagnoseWindowsServicesEnvironment();
				return;
			}

			DiagAssert.Warning(
				DiagMessage.Create("WindowsServicesNotAccessible"),
				DiagMessage.Create("Agent_WindowsServicesNotAccessibleInfo", "QuaveRen 12 Agent"));
		}

		[DiagnosticTest(Category = Categories.Data, AreParametersRequired = true)]
		public void DiagnoseStorage(string authToken)
		{
			// The session stays null when Open throws or returns something other than a
			// DocumentSession, and the access check below is then skipped.
			DocumentSession session = null;
			DiagAssert.RecordThat(
				() => { session = DocumentSession.Open(RestErrorHandler.ErrorCodeHandle, authToken, "storage", null) as DocumentSession; },
				DiagMessage.Create("Agent_StorageClientInitializationError"),
				DiagMessage.Create("Agent_StorageClientInitializationErrorInfo"));

			// Reading the report collection's count is the access probe, and the count itself is
			// discarded.
			if (session != null)
				DiagAssert.RecordThat(
					() => { var count = session.GetCollection<Server.Documents.Report>().Count; },
					DiagMessage.Create("StorageNotAccesible", Convert.ToString(session.Endpoint, CultureInfo.InvariantCulture)),
					DiagMessage.Create("StorageNotAccesibleInfo"));
		}

		[DiagnosticTest(Category = Categories.Assemblies)]
		public void DiagnoseAssemblies()
		{
			// The embedded resource lists one assembly name per line, and the scan stops at the
			// first empty line or at the end of the text.
			using (var readAssembly = new StringReader(Resources.Configuration.Assemblies))
			{
				// Location can be null, hence the fallback to an empty string.
				string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location ?? string.Empty);
				string assemblyName = readAssembly.ReadLine();
				while (!string.IsNullOrEmpty(assemblyName))
				{
					var current = new AssemblyName(assemblyName);
					var file = new FileInfo(Path.Combine(currentPath, current.Name + ".dll"));
					try
					{
						using (DiagAssert.Record(
							DiagMessage.Create("Agent_AssemblyValid", current.Name, Convert.ToString(current.Version)),
							DiagMessage.Create("Agent_AssemblyValidInfo")))
						{
							DiagAssert.RecordThat(
								file.Exists,
								DiagMessage.Create("AssemblyNotExist", current.Name, file.FullName),
								DiagMessage.Create("Agent_AssemblyNotExistInfo"));

							AssemblyName actualName = null;
							DiagAssert.RecordThat(
								() => { actualName = AssemblyName.GetAssemblyName(file.FullName); },
								DiagMessage.Create("AssemblyNotLoadable", current.Name, file.FullName),
								DiagMessage.Create("Agent_AssemblyNotLoadableInfo"));

							// Full names are compared as strings, so any difference in version,
							// culture or public key token is recorded as a mismatch.
							DiagAssert.RecordThat(
								current.FullName == actualName.FullName,
								DiagMessage.Create("AssemblyDiffer", current.FullName, actualName.FullName, file.FullName),
								DiagMessage.Create("Agent_AssemblyDifferInfo"));
						}
					}
					catch
					{
						// ignored
					}
					// Exceptions raised inside the try block above are swallowed, so the scan goes
					// on with the next line.
					assemblyName = readAssembly.ReadLine();
				}
			}
		}

		[DiagnosticTest(Category = Categories.Engine)]
		public void DiagnoseModelDataProvider()
		{
			// A null token is passed, so this test covers only finding and creating the provider,
			// not access to storage.
			DiagAssert.That(
				CreateModelDataProvider(null) != null,
				DiagMessage.Create("ModelDataProviderValid"),
				DiagMessage.Create("ModelDataProviderNotValid"),
				DiagMessage.Create("ModelDataProviderInfo"));
		}

		[DiagnosticTest(Category = Categories.Engine, AreParametersRequired = true)]
		public void DiagnoseModels(string authToken)
		{
			// One provider instance, with its context bound to this token, serves the probe for
			// every model returned by storage.
			var provider = CreateModelDataProvider(authToken);
			foreach (var model in Storage.SelectModels(authToken))
			{
				var modelName = model.Value.Name;
				var modelId = model.Value.Id;
				var modelVersion = model.Version;
				// Values are copied into locals so the delegate does not capture the loop
				// variable.
				Action test = () =>
				{
					// Opening the connection is the whole test, and the connection is disposed
					// straight after. Any exception from Open is left to DiagAssert.That.
					using (var connection = provider.CreateConnection())
					{
						connection.ConnectionString = BuildConnectionString(modelId, modelVersion);
						connection.Open();
					}
				};
				var message = DiagMessage.Create("SMConnectionValid", modelName);
				DiagAssert.That(
					test,
					message,
					DiagMessage.Create("SMConnectionNotValid", modelName),
					DiagMessage.Create("SMConnectionInfo"));
			}
		}

		[DiagnosticTest(Category = Categories.Engine)]
		public void DiagnoseSandboxConfig()
		{
			EnvironmentFixture.TestConfig(ExecutorPool.SandboxConfigFile);
		}

		/// <summary>
		/// Supplies the semantic provider with a storage client bound to the caller's token; any
		/// other requested service yields null.
		/// </summary>
		private sealed class DataSourceContext : IDataSourceConnectionContext, QuaveRen.DataModel.SemanticModeling.Extensibility.IServiceProvider
		{
			public DataSourceContext(string authToken)
			{
				AuthToken = authToken;
			}

			private string AuthToken { get; set; }

			/// <summary>
			/// Each request for IRestStorageClient builds a new RestStorageClient tagged with the
			/// Runner request source, so callers never share an instance.
			/// </summary>
			public T Get<T>() where T : class
			{
				if (typeof(T) == typeof(IRestStorageClient))
				{
					return new RestStorageClient(AuthToken, Auditing.AuditRequestSource.Runner) as T;
				}
				return null;
			}
		}

		private const string InitialCatalogOption = "Initial Catalog";
		private const string VersionOption = "Version";
		
		/// <summary>
		/// Returns null when no provider with invariant name SemanticDP is configured; only the
		/// first match is used.
		/// </summary>
		private static DataProviderFactory CreateModelDataProvider(string authToken)
		{
			// Data providers are read from a reporting configuration built over the DDR
			// configuration provider.
			var reportingConfiguration = new ReportingConfiguration(new Executing.DDR.ConfigurationProvider());
			// The query is lazy and FirstOrDefault stops at the first match, so only one factory
			// is instantiated even if several entries share the name.
			var factory = reportingConfiguration.DataProviders.Cast<DataProviderInfo>()
				.Where(provider => provider.InvariantName == "SemanticDP")
				.Select(provider => Type.GetType(provider.AssemblyQualifiedName))
				.Select(factoryType => (DataProviderFactory)Activator.CreateInstance(factoryType)).FirstOrDefault();
			// The context is set only when the factory implements IDataSourceConnectionProvider.
			var semanticProvider = factory as IDataSourceConnectionProvider;
			if (semanticProvider != null)
			{
				semanticProvider.DataSourceConnectionContext = new DataSourceContext(authToken);
			}
			return factory;
		}

		/// <summary>
		/// Example: model "abc" at version 3 gives "Initial Catalog=abc; Version=3".
		/// </summary>
		private static string BuildConnectionString(string modelId, int version)
		{
			return string.Format("{0}={1}; {2}={3}", InitialCatalogOption, modelId, VersionOption, version);
		}

		[DiagnosticTest(Category = Categories.Configuration, AreParametersRequired = true)]
		public void AgentSmtpTest(string currentUserEmail, Configuration.IConfiguration configuration)
		{
			// An empty recipient is reported as information rather than a failure, and no mail is
			// sent.
			if (string.IsNullOrEmpty(currentUserEmail))
			{
				DiagAssert.Information(DiagMessage.Create("SMTPRecipientNotSpecified"),
					DiagMessage.Create("SMTPRecipientNotSpecifiedInfo"), "e17001");
				return;
			}

			MailAddress recipient;
			try
			{
				// The MailAddress constructor validates the format, and any exception here is
				// reported as a warning about the address.
				recipient = new MailAddress(currentUserEmail);
			}
			catch (Exception)
			{
				DiagAssert.Warning(DiagMessage.Create("SMTPRecipientBadFormat", currentUserEmail),
					DiagMessage.Create("SMTPRecipientBadFormatInfo"), "e17001");
				return;
			}
			
			// Sending a real test message is the check. The SMTP settings come from the Delivery
			// section of the supplied configuration, and every outcome of this test carries the
			// code e17001.
			using (DiagAssert.Record(DiagMessage.Create("SMTPValid", currentUserEmail),
				DiagMessage.Create("SMTPInfo")))
			{
				DiagAssert.RecordThat(() =>
				{
					// The host base addresses go into the body so the recipient can tell which
					// service sent the test mail; this requires a current WCF operation context.
					var host = string.Join(", ",
						OperationContext.Current.Host.BaseAddresses.Select(x => x.ToString()).ToArray());
					using (var message = new MailMessage())
					{
						message.To.Add(recipient);
						message.Subject = SR.Smtp_SampleMessageSubject;
						message.Body = string.Format(SR.Smtp_SampleMessageBody, host);
						var service = new SmtpService(configuration.Get(Configuration.ConfigurationSection.Delivery));
						service.Send(message);
					}
				}, DiagMessage.Create("SMTPNotValid", currentUserEmail), DiagMessage.Create("SMTPNotValidInfo"), "e17001");
			}
		}
	}
}
