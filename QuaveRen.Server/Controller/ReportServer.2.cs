/*
 * Starts and stops the server's hosted parts in a fixed order: a storage box over a database file,
 * a REST API server, a diagnostics WCF host and a controller WCF host, all sharing one
 * ServiceContainer through a single host extension. Start first calls Stop, so a second Start
 * tears down what the first one built. Each start phase traces the error, passes a message to the
 * error handler and rethrows, so a failing phase prevents the later phases from starting. Stop
 * disposes the REST server before storage, then closes the controller and diagnostics hosts.
 * License activation either posts the serial key to an activation web form and scrapes the
 * returned license key, or takes a license key supplied by the caller; both then register the
 * license and activate each agent the controller service reports.
 */
using System;
using System.Configuration;
using System.Data.Entity;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using QuaveRen.Server.Controller.Remoting;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.RestApi;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using QuaveRen.Server.Remoting.Diagnostics;
using ConfigurationProvider = QuaveRen.Server.Remoting.Diagnostics.ConfigurationProvider;
using TeslaDb;
using TeslaDb.Common;
using QuaveRen.Server.Controller.Migration;
using TeslaDb.Exceptions;
using TeslaDb.Metadata;

namespace QuaveRen.Server.Controller
{
	public sealed class ReportServer : IDisposable
	{
		#region Fields
		private ReportServerConfiguration _configuration;
		private ServiceContainer _serviceContainer;
		private ServiceContainerHostExtension _serviceContainerHostExtension;
		private ServiceHost _controllerServiceHost;
		#endregion

		#region Properties
		public StorageBox StorageBox { get; private set; }

		public RestApiServer RestApiServer { get; private set; }

		public IDocumentEngine Store
		{
			// Reads Store from the current StorageBox through IfNotNull, so the value follows
			// whatever box Start or Stop last left in place.
			get { return StorageBox.IfNotNull(x => x.Store); }
		}

		public ServiceHost DiagnosticsHost { get; private set; }

		private ReportServerConfiguration Configuration
		{
			// When StartServer was given null, or no configuration was set, a default
			// ReportServerConfiguration is created on first read and kept for later reads.
			get { return _configuration ?? (_configuration = new ReportServerConfiguration()); }
		}
		#endregion

		public static ReportServer StartServer(ReportServerConfiguration configuration = null)
		{
			var server = new ReportServer();
			server._configuration = configuration;
			server.Start();
			return server;
		}

		public void Start()
		{
			// Routes startup error messages to the controller trace when the caller supplies no
			// handler of its own.
			Start(err => DiagContext.Controller.TraceError(err));
		}

		public void Start(Action<string> errorHandler)
		{
			// Stop runs first so that hosts and the storage box from an earlier Start are released
			// before new ones are created.
			Stop();
			_serviceContainer = new ServiceContainer();
			_serviceContainerHostExtension = new ServiceContainerHostExtension(_serviceContainer);

			using (new TraceBlock(DiagContext.Storage, Resources.SR.StorageHostStarting, Resources.SR.StorageHostStarted))
			{
				try
				{
					var connectionName = ConfigurationManager.AppSettings["Settings.SidewinderConnection"];
					// The connection string is looked up only when the configuration names no
					// storage file, and its value is then used directly as a file path.
					var connectionString = Configuration.StorageFile == null ? ConfigurationManager.ConnectionStrings[connectionName].ConnectionString : null;
					var dbFile = Configuration.StorageFile ?? new FileInfo(connectionString);
					FileInfo importFile = null;
					// When the database file does not exist, a zip with the same base name in the
					// same folder is offered as the import source; for example, data/reports.db
					// leads to data/reports.zip. Otherwise ImportFile stays null.
					if (!dbFile.Exists)
					{
						importFile = new FileInfo(Path.Combine(dbFile.DirectoryName, Path.GetFileNameWithoutExtension(dbFile.FullName) + ".zip"));
					}
					// TemporaryExpirationPeriod is 15*60*1000 = 900000, and
					// OverwriteExistingDatabase is false.
					StorageBox = new StorageBox(_serviceContainer, new StorageConfiguration { DbFile = dbFile, ImportFile = importFile, TemporaryExpirationPeriod = 15*60*1000, OverwriteExistingDatabase = false});
					// The lambda reads StorageBox.Store when it is invoked, not when it is
					// registered, so a later Start that replaces StorageBox is seen through the
					// same registration.
					_serviceContainer.Insert(() => StorageBox.Store);
					// A new unload handler is added on every Start; because it reads the
					// StorageBox property when it runs, it disposes whichever box is current at
					// unload, and does nothing once Stop has set it to null.
					AppDomain.CurrentDomain.DomainUnload +=
						(domain, args) => StorageBox.IfNotNull(box =>
						{
							box.Dispose();
						});
				}
				catch (Exception exception)
				{
					DiagContext.Storage.TraceError(Resources.SR.StorageHostStartError, exception.Message);
					DiagContext.Storage.TraceInformation(Resources.SR.StackTrace, Environment.NewLine + exception.StackTrace);
					if (exception.InnerException != null)
					{
						DiagContext.Storage.TraceInformation(Resources.SR.InnerException, Environment.NewLine + exception.InnerException.Message);
						DiagContext.Storage.TraceInformation(Resources.SR.InnerStackTrace, Environment.NewLine + exception.InnerException.StackTrace);
					}
					if (errorHandler != null)
					{
						errorHandler(string.Format(Resources.SR.StorageHostStartError, exception.Message));
					}
					// Rethrowing with throw keeps the original stack trace and stops Start here,
					// so the REST, diagnostics and controller phases never run after a storage
					// failure.
					throw;
				}
			}
			using (new TraceBlock(DiagContext.RestApi, Resources.SR.RestApiHostStarting, Resources.SR.RestApiHostStarted))
			{
				try
				{
					// The REST server is built on the same container, so it sees the store
					// registered in the storage phase.
					RestApiServer = new RestApiServer(_serviceContainer);
					AppDomain.CurrentDomain.DomainUnload +=
						(domain, args) => RestApiServer.IfNotNull(box =>
						{
							box.Dispose();
						});
				}
				catch (Exception exception)
				{
					DiagContext.RestApi.TraceError(Resources.SR.RestApiHostStartError, exception.Message);
					DiagContext.RestApi.TraceInformation(Resources.SR.StackTrace, Environment.NewLine + exception.StackTrace);
					if (exception.InnerException != null)
					{
						DiagContext.RestApi.TraceInformation(Resources.SR.InnerException, Environment.NewLine + exception.InnerException.Message);
						DiagContext.RestApi.TraceInformation(Resources.SR.InnerStackTrace, Environment.NewLine + exception.InnerException.StackTrace);
					}
					if (errorHandler != null)
					{
						errorHandler(string.Format(Resources.SR.RestApiHostStartError, exception.Message));
					}
					// If the REST server fails, the storage box from the first phase remains
					// assigned until Stop or domain unload disposes it.
					throw;
				}
			}
			using (new TraceBlock(DiagContext.Controller, Resources.SR.DiagnosticHostStarting, Resources.SR.DiagnosticHostStarted))
			{
				try
				{
					// The diagnostics host is configured from the controller's and the storage
					// layer's DiagnosticsFixture types.
					DiagnosticsHost = new DiagnosticServiceHost(new ConfigurationProvider(typeof(DiagnosticsFixture), typeof(QuaveRen.Server.Storage.DiagnosticsFixture)));
					// The same extension instance is attached to both WCF hosts, which gives them
					// one shared service container.
					DiagnosticsHost.Extensions.Add(_serviceContainerHostExtension);

					// A fault is only reported to the trace and the error handler; the host is not
					// reopened here.
					DiagnosticsHost.Faulted +=
						(sender, args) =>
						{
							DiagContext.Controller.TraceError(Resources.SR.DiagnosticHostError);
							if (errorHandler != null)
							{
								errorHandler(Resources.SR.DiagnosticHostError);
							}
						};

					DiagnosticsHost.Open();
				}
				catch (Exception exception)
				{
					DiagContext.Controller.TraceError(Resources.SR.DiagnosticHostStartError, exception.Message);
					DiagContext.Controller.TraceInformation(Resources.SR.StackTrace, Environment.NewLine + exception.StackTrace);
					if (exception.InnerException != null)
					{
						DiagContext.Controller.TraceInformation(Resources.SR.InnerException, Environment.NewLine + exception.InnerException.Message);
						DiagContext.Controller.TraceInformation(Resources.SR.InnerStackTrace, Environment.NewLine + exception.InnerException.StackTrace);
					}
					if (errorHandler != null)
					{
						errorHandler(string.Format(Resources.SR.DiagnosticHostStartError, exception.Message));
					}
					throw;
				}
			}
			using (new TraceBlock(DiagContext.Controller, Resources.SR.ControllerHostStarting, Resources.SR.ControllerHostStarted))
			{
				try
				{
					// The database upgrade runs before the controller host is created. If it
					// throws, the controller host is never opened, while storage, REST and
					// diagnostics keep running until Stop.
					Ar8SDbUpgrade.Upgrade();

					_controllerServiceHost = new ServiceHost(new ControllerServiceImpl(_serviceContainer));
					_controllerServiceHost.Extensions.Add(_serviceContainerHostExtension);
					// ControllerServiceExtension is attached only to the controller host, and Stop
					// looks it up by type to remove it.
					_controllerServiceHost.Extensions.Add(new ControllerServiceExtension());

					_controllerServiceHost.Faulted +=
						(sender, args) =>
						{
							DiagContext.Controller.TraceError(Resources.SR.ControllerHostError);
							if (errorHandler != null)
							{
								errorHandler(Resources.SR.ControllerHostError);
							}
						};

					_controllerServiceHost.Open();
				}
				catch (Exception exception)
				{
					DiagContext.Controller.TraceError(Resources.SR.ControllerHostStartError, exception.Message);
					DiagContext.Controller.TraceInformation(Resources.SR.StackTrace, Environment.NewLine + exception.StackTrace);
					if (exception.InnerException != null)
					{
						DiagContext.Runner.TraceInformation(Resources.SR.InnerException, Environment.NewLine + exception.InnerException.Message);
						DiagContext.Runner.TraceInformation(Resources.SR.InnerStackTrace, Environment.NewLine + exception.InnerException.StackTrace);
					}
					if (errorHandler != null)
					{
						errorHandler(string.Format(Resources.SR.ControllerHostStartError, exception.Message));
					}
					throw;
				}
			}
		}

		public void Stop()
		{
			// The REST server is disposed only inside this check, so it is released only while a
			// storage box exists, and always before that box.
			if (StorageBox != null)
			{
				if (RestApiServer != null)
				{
					try
					{
						RestApiServer.Dispose();
						// The field is cleared only after Dispose succeeds; if Dispose throws, the
						// reference stays set and is tried again on the next Stop.
						RestApiServer = null;
						DiagContext.RestApi.TraceVerbose("A rest api service was stopped.");
					}
					catch (Exception exception)
					{
						DiagContext.Storage.TraceError("Failed to stop a rest api service.", exception);
					}
				}
				try
				{
					StorageBox.Dispose();
					StorageBox = null;
					DiagContext.Storage.TraceVerbose("A storage service was stopped.");
				}
				catch (Exception exception)
				{
					DiagContext.Storage.TraceError("Failed to stop a storage service.", exception);
				}
			}
			if (_controllerServiceHost != null)
			{
				try
				{
					// Close shuts the host down gracefully. If it throws, Abort forces the host
					// closed, so the code below always runs and the field is cleared.
					_controllerServiceHost.Close();
				}
				catch (Exception exception)
				{
					DiagContext.Controller.TraceError("Failed to close a controller service host.", exception);
					_controllerServiceHost.Abort();
				}
				// Detaching both extensions from the closed host releases its link to the shared
				// service container.
				_controllerServiceHost.Extensions.Remove(_controllerServiceHost.Extensions.Find<ControllerServiceExtension>());
				_controllerServiceHost.Extensions.Remove(_serviceContainerHostExtension);
				_controllerServiceHost = null;
				DiagContext.Controller.TraceVerbose(Resources.SR.ControllerHostStopped);
			}
			if (DiagnosticsHost != null)
			{
				try
				{
					DiagnosticsHost.Close();
				}
				catch (Exception exception)
				{
					DiagContext.Controller.TraceError("Failed to close a diagnostics service host.", exception);
					DiagnosticsHost.Abort();
				}
				DiagnosticsHost.Extensions.Remove(_serviceContainerHostExtension);
				DiagnosticsHost = null;
				DiagContext.Controller.TraceVerbose(Resources.SR.DiagnosticHostStopped);
			}
		}

		/// <summary>
		/// Disposing is the same as stopping. A second call finds every field null and does
		/// nothing.
		/// </summary>
		public void Dispose()
		{
			Stop();
		}

		public string[] Activate(string serialKey)
		{
			// Uses the controller's own id as the subject whose license status is checked.
			return Activate(serialKey, SubjectFactory.GetControllerId());
		}

		/// <summary>
		/// Start must have run first, because _serviceContainer is only assigned there. Returns
		/// null when no license manager is registered or the subject is already licensed. Otherwise
		/// it returns the serial key, the authentication number and the scraped license key, in
		/// that order.
		/// </summary>
		public string[] Activate(string serialKey, Guid subjectId)
		{
			var licenseManager = _serviceContainer.Get<ILicenseManager>();
			if (licenseManager == null) return null;

			var licenseStatus = licenseManager.GetLicenseStatus(subjectId);
			if (licenseStatus == LicenseStatus.Ok) return null;

			// The license manager derives the authentication number from the serial key. That
			// number is sent with the serial key and stored alongside it.
			var authenticationNumber = licenseManager.GetActivationKey(serialKey);

			using (var webClient = new WebClient { Encoding = Encoding.UTF8 })
			{
				// The content type matches the body built below, which is an encoded form-field
				// string.
				webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

				// Only the placeholders {0} and {1}, the product key and the authentication
				// number, change between calls; every other form field is a fixed value posted as
				// it stands.
				var postData =
					string.Format("__CLIENTTIME=2014%2F08%2F06+10%3A25%3A46&__EVENTTARGET=ctl00%24mainBody%24btnSendRequest&__EVENTARGUMENT=&__LASTFOCUS=&__VIEWSTATE=%2FwEPDwUJNjkxMzg1MTc2D2QWAmYPZBYCAgMPZBYIAgMPZBYCAgEPZBYCAgUPEGQQFQIG5Lit5paHB0VuZ2xpc2gVAgJ6aAJlbhQrAwJnZxYBAgFkAgkPDxYCHgRUZXh0BRdBY3RpdmF0aW9uIFJlcXVlc3QgRm9ybWRkAgsPZBYCAgEPZBYQAgEPDxYCHgdWaXNpYmxlaGRkAgcPDxYEHwAFGDA5OTI1NjAwNjExNzQ2MDA5MzczMDMzMx4PRGlzYWJsZUVudGVyS2V5ZxYEHgpvbmtleXByZXNzBbwEQ2hlY2tJbnZhbGlkQ2hhcmFjdGVyQ29kZXMoZXZlbnQsdGhpcywgbmV3IEFycmF5KDk3LDQ0LDk4LDQ0LDk5LDQ0LDEwMCw0NCwxMDEsNDQsMTAyLDQ0LDEwMyw0NCwxMDQsNDQsMTA1LDQ0LDEwNiw0NCwxMDcsNDQsMTA4LDQ0LDEwOSw0NCwxMTAsNDQsMTExLDQ0LDExMiw0NCwxMTMsNDQsMTE0LDQ0LDExNSw0NCwxMTYsNDQsMTE3LDQ0LDExOCw0NCwxMTksNDQsMTIwLDQ0LDEyMSw0NCwxMjIsNDQsNjUsNDQsNjYsNDQsNjcsNDQsNjgsNDQsNjksNDQsNzAsNDQsNzEsNDQsNzIsNDQsNzMsNDQsNzQsNDQsNzUsNDQsNzYsNDQsNzgsNDQsNzksNDQsODAsNDQsODEsNDQsODIsNDQsODMsNDQsODQsNDQsODUsNDQsODYsNDQsODcsNDQsODgsNDQsODksNDQsOTAsNDQsMzMsNDQsNjQsNDQsMzUsNDQsMzYsNDQsMzcsNDQsOTQsNDQsMzgsNDQsNDIsNDQsNDAsNDQsNDEsNDQsOTUsNDQsNDMsNDQsNjEsNDQsNTgsNDQsNTksNDQsNDYsNDQsMzksNDQsNjAsNDQsNjIsNDQsNjMsNDQsNDcsNDQsMTI0LDQ0LDkyLDQ0LDEyNSw0NCwxMjMsNDQsOTMsNDQsOTEsNDQsOTIsMzQsNjAsNjEsNjIsMzgsMzkpLGZhbHNlKTseCW9uS2V5RG93bgXAAXZhciBlID0gZXZlbnQgfHwgd2luZG93LmV2ZW50O3ZhciBrZXkgPSB3aW5kb3cuZXZlbnQgPyBlLmtleUNvZGUgOiBlLndoaWNoO2lmKGtleT09MTMpe2lmICh3aW5kb3cuZXZlbnQpIHtlLmNhbmNlbD10cnVlO2UucmV0dXJuVmFsdWUgPSBmYWxzZTt9IGVsc2UgeyBlLnN0b3BQcm9wYWdhdGlvbigpO2UucHJldmVudERlZmF1bHQoKTt9fWQCCQ9kFgICAQ8PFgIeB1Rvb2xUaXAF0wFFbnRlciB0aGUgUHJvZHVjdCBLZXkuIFlvdSBjYW4gYWxzbyB0eXBlIGh5cGhlbnMgKC0pIGFuZCBzcGFjZXMgYmV0d2VlbiB0aGUgZGlnaXRzIHRoYXQgZm9ybSB0aGUgUHJvZHVjdCBLZXkuIE5vdGUgdGhhdCB5b3UgY2Fubm90IHR5cGUgYW55IG90aGVyIGNoYXJhY3RlciBvdGhlciB0aGFuIGRpZ2l0cywgaHlwaGVucyBhbmQgc3BhY2VzIGluIHRoaXMgdGV4dCBib3guZGQCDQ8PFgQfAAUYMTEwMDEzMTQ4MDUyOTI2NDgwNzEwNjc3HwJnFgQfAwW8BENoZWNrSW52YWxpZENoYXJhY3RlckNvZGVzKGV2ZW50LHRoaXMsIG5ldyBBcnJheSg5Nyw0NCw5OCw0NCw5OSw0NCwxMDAsNDQsMTAxLDQ0LDEwMiw0NCwxMDMsNDQsMTA0LDQ0LDEwNSw0NCwxMDYsNDQsMTA3LDQ0LDEwOCw0NCwxMDksNDQsMTEwLDQ0LDExMSw0NCwxMTIsNDQsMTEzLDQ0LDExNCw0NCwxMTUsNDQsMTE2LDQ0LDExNyw0NCwxMTgsNDQsMTE5LDQ0LDEyMCw0NCwxMjEsNDQsMTIyLDQ0LDY1LDQ0LDY2LDQ0LDY3LDQ0LDY4LDQ0LDY5LDQ0LDcwLDQ0LDcxLDQ0LDcyLDQ0LDczLDQ0LDc0LDQ0LDc1LDQ0LDc2LDQ0LDc4LDQ0LDc5LDQ0LDgwLDQ0LDgxLDQ0LDgyLDQ0LDgzLDQ0LDg0LDQ0LDg1LDQ0LDg2LDQ0LDg3LDQ0LDg4LDQ0LDg5LDQ0LDkwLDQ0LDMzLDQ0LDY0LDQ0LDM1LDQ0LDM2LDQ0LDM3LDQ0LDk0LDQ0LDM4LDQ0LDQyLDQ0LDQwLDQ0LDQxLDQ0LDk1LDQ0LDQzLDQ0LDYxLDQ0LDU4LDQ0LDU5LDQ0LDQ2LDQ0LDM5LDQ0LDYwLDQ0LDYyLDQ0LDYzLDQ0LDQ3LDQ0LDEyNCw0NCw5Miw0NCwxMjUsNDQsMTIzLDQ0LDkzLDQ0LDkxLDQ0LDkyLDM0LDYwLDYxLDYyLDM4LDM5KSxmYWxzZSk7HwQFwAF2YXIgZSA9IGV2ZW50IHx8IHdpbmRvdy5ldmVudDt2YXIga2V5ID0gd2luZG93LmV2ZW50ID8gZS5rZXlDb2RlIDogZS53aGljaDtpZihrZXk9PTEzKXtpZiAod2luZG93LmV2ZW50KSB7ZS5jYW5jZWw9dHJ1ZTtlLnJldHVyblZhbHVlID0gZmFsc2U7fSBlbHNlIHsgZS5zdG9wUHJvcGFnYXRpb24oKTtlLnByZXZlbnREZWZhdWx0KCk7fX1kAg8PZBYCAgEPDxYCHwUF%2FQFFbnRlciB0aGUgQXV0aGVudGljYXRpb24gTnVtYmVyIHNob3duIGJ5IHRoZSBzb2Z0d2FyZS4gWW91IGNhbiBhbHNvIHR5cGUgaHlwaGVucyAoLSkgYW5kIHNwYWNlcyBiZXR3ZWVuIHRoZSBkaWdpdHMgdGhhdCBmb3JtIHRoZSBBdXRoZW50aWNhdGlvbiBOdW1iZXIuIE5vdGUgdGhhdCB5b3UgY2Fubm90IHR5cGUgYW55IG90aGVyIGNoYXJhY3RlciBvdGhlciB0aGFuIGRpZ2l0cywgaHlwaGVucyBhbmQgc3BhY2VzIGluIHRoaXMgdGV4dCBib3guZGQCEw8PFgIeFFZhbGlkYXRpb25FeHByZXNzaW9uBQ9eW2EtekEtWjAtOS0gXSpkZAIXDw8WAh8GBQ9eW2EtekEtWjAtOS0gXSpkZAIZDw9kFgIeB29uY2xpY2sFrgFpZiAodHlwZW9mKFBhZ2VfQ2xpZW50VmFsaWRhdGUpID09ICdmdW5jdGlvbicpIHsgaWYgKFBhZ2VfQ2xpZW50VmFsaWRhdGUoKSA9PSBmYWxzZSkgeyByZXR1cm4gZmFsc2U7IH19IHRoaXMuZGlzYWJsZWQgPSB0cnVlO19fZG9Qb3N0QmFjaygnY3RsMDAkbWFpbkJvZHkkYnRuU2VuZFJlcXVlc3QnLCcnKTtkAg0PZBYCAgEPZBYGAgEPDxYCHwAFB1ZlcnNpb25kZAIDDw8WAh8ABQcxLjIuMC4wZGQCBQ8PFgIfAAUoMjAxNCBHcmFwZUNpdHkgSW5jLiBBbGwgcmlnaHRzIHJlc2VydmVkLmRkZO57uMf%2BZn0FnhrW%2B5X8WJEyD53h&__EVENTVALIDATION=%2FwEdAAdR8sLoyT9o7sWEIZwpe7Ze4Dv02nfftoEUg86gAx8ZxbHj8H%2B3Oiwza9vsB8Zararv1DxTM4vQMvap7UHD8nBmd7Yo6gfMqrONz%2F8%2BFCvIq6aqoT6GUDvQgSAiTMaFrES%2Frp5%2FIBo%2Fo4yG00OXLsW8wc0vyckEkqfW6b5GLrfJ5R3hZCM%3D&ctl00%24cphHeader%24header%24languageSelector=en&ctl00%24mainBody%24txtProductKey={0}&ctl00%24mainBody%24txtAuthenticationNumber={1}",
						serialKey,
						authenticationNumber);

				// The same two values are also sent as query parameters on the POST URL.
				var url =
					string.Format(
						"https://activation.licensing.example/activation/?productkey={0}&authenticationNumber={1}",
						serialKey,
						authenticationNumber);

				// WebClient throws if the request fails, so no license is added and no agent is
				// activated in that case.
				var response = webClient.UploadData(url, "POST", Encoding.UTF8.GetBytes(postData));
				var responseText = Encoding.UTF8.GetString(response);
				// Captures only the digits inside the license-key span; for example, a response
				// containing <span id="mainBody_txtLicenseKey">12345</span> yields "12345".
				var regex = new Regex("<span id=\"mainBody_txtLicenseKey\">(\\d+)</span>");
				var match = regex.Match(responseText);
				// When the pattern is not found, licenseKey is null, and it is still passed to
				// AddLicense and returned.
				var licenseKey = match.Success ? match.Groups[1].Value : null;

				licenseManager.AddLicense(serialKey, authenticationNumber, licenseKey);
				ActivateAgents();

				return new[] { serialKey, authenticationNumber, licenseKey };
			}
		}

		/// <summary>
		/// Offline variant: the caller already holds all three keys, so no web request is made.
		/// </summary>
		public void Activate(string serialKey, string authKey, string licenseKey)
		{
			Activate(serialKey, authKey, licenseKey, SubjectFactory.GetControllerId());
		}

		/// <summary>
		/// Applies the same guards as the online overload, without a return value: it does nothing
		/// when no license manager exists or the subject is already licensed.
		/// </summary>
		public void Activate(string serialKey, string authKey, string licenseKey, Guid subjectId)
		{
			var licenseManager = _serviceContainer.Get<ILicenseManager>();

			if (licenseManager == null) return;

			var licenseStatus = licenseManager.GetLicenseStatus(subjectId);

			if (licenseStatus == LicenseStatus.Ok) return;

			licenseManager.AddLicense(serialKey, authKey, licenseKey);

			ActivateAgents();
		}

		/// <summary>
		/// Extends the new license to agents: each agent id returned by the controller service is
		/// activated in turn. It returns without action if either service is missing from the
		/// container.
		/// </summary>
		private void ActivateAgents()
		{
			var licenseManager = _serviceContainer.Get<ILicenseManager>();
			if (licenseManager == null) return;

			var controllerService = _serviceContainer.Get<IControllerService>();
			if (controllerService == null) return;

			var agentStates = controllerService.QueryAgentStates();

			foreach (var agentState in agentStates)
			{
				licenseManager.Activate(agentState.Id);
			}
		}
	}
}
