/*
 * Starts and stops the server's parts and activates its license. Start first calls Stop, then
 * brings up storage, the REST API, a diagnostics WCF host and a controller WCF host, in that
 * order. All four share one ServiceContainer, and both WCF hosts share one host extension built
 * from it. Stop tears these down in a different order and nulls each field, so Stop and Start can
 * be called again. Activation posts a form to an activation site, stores the returned license key,
 * then activates every agent the controller service reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using QuaveRen.Server.Controller.Migration;
using QuaveRen.Server.Controller.Remoting;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.RestApi;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Remoting.Diagnostics;

namespace QuaveRen.Server.Controller
{
    /// <summary>
    /// Represents Report Server service.
    /// Use StartServer method to create instance and start the main threads.
    /// </summary>
    public sealed class ReportServer : IMonitorable, IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Stays null when StartServer gets no configuration; the Configuration property then
        /// supplies a default instance.
        /// </summary>
        private ReportServerConfiguration _configuration;

        /// <summary>
        /// Created fresh by each Start; Activate and ActivateAgents resolve services from it, so
        /// they need Start to have run first.
        /// </summary>
        private ServiceContainer _serviceContainer;
        /// <summary>
        /// Stop removes this same instance from both WCF hosts, so it must be the object that Start
        /// added to them.
        /// </summary>
        private ServiceContainerHostExtension _serviceContainerHostExtension;
        private ServiceHost _controllerServiceHost;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets a core storage manager.
        /// </summary>
        public StorageBox StorageBox { get; private set; }

        /// <summary>
        /// Gets the REST API server instance.
        /// </summary>
        public RestApiServer RestApiServer { get; private set; }

        /// <summary>
        /// Gets the Report Store instance.
        /// </summary>
        public TeslaDb.Common.IDocumentEngine Store => StorageBox?.Store;

        /// <summary>
        /// Gets the diagnostics host.
        /// </summary>
        public ServiceHost DiagnosticsHost { get; private set; }

        #endregion

        #region Private Properties

        /// <summary>
        /// Creates a default configuration on first read when none was given. For example,
        /// StartServer(null) leaves the field null, and the first read here fills it.
        /// </summary>
        private ReportServerConfiguration Configuration => _configuration ?? (_configuration = new ReportServerConfiguration());

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the ReportServer class.
        /// </summary>
        public ReportServer()
        {
            ((IMonitorable)this).MemoryMonitor = new MemoryMonitor(this, Settings.MemoryLimit);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Create a report server service instance and start its internal threads.
        /// </summary>
        /// <param name="configuration">Configuration</param>
        /// <returns>ReportServer instance</returns>
        public static ReportServer StartServer(ReportServerConfiguration configuration = null)
        {
            // The object initializer may set the private field because the code runs inside the
            // class.
            var server = new ReportServer
            {
                _configuration = configuration
            };

            // If any phase of Start throws, Stop releases the parts that did start, and then the
            // original exception is rethrown to the caller.
            try
            {
                server.Start();
                return server;
            }
            catch (Exception)
            {
                server.Stop();
                throw;
            }
        }

        /// <summary>
        /// Start the report server.
        /// </summary>
        public void Start()
        {
            // The default error handler writes each message to the controller trace.
            Start(err => DiagContext.Controller.TraceError(err));
        }

        /// <summary>
        /// Start the report server.
        /// </summary>
        public void Start(Action<string> errorHandler)
        {
            // Stopping first lets Start run on a live server, as a memory-monitor restart does,
            // without leaving the old hosts open.
            Stop();

            // Initializing DI container

            _serviceContainer = new ServiceContainer();
            _serviceContainerHostExtension = new ServiceContainerHostExtension(_serviceContainer);

            // The four phases run in a fixed order. A failure is traced and rethrown, so the
            // phases after it never start.
            using (new TraceBlock(DiagContext.Storage, Resources.SR.StorageHostStarting, Resources.SR.StorageHostStarted))
            {
                try
                {
                    // The app setting holds the name of a connection string, and that connection
                    // string is used as the database file path. An unknown name makes the lookup
                    // return null, so this throws. It is read only when the configuration supplies
                    // no StorageFile.
                    var dbConfigSetting = System.Configuration.ConfigurationManager.AppSettings["Settings.SidewinderConnection"];
                    // Example: the app setting holds "Db", and connection string "Db" is
                    // "C:\data\reports.db". dbConfig becomes that path.
                    var dbConfig = Configuration.StorageFile == null ? System.Configuration.ConfigurationManager.ConnectionStrings[dbConfigSetting].ConnectionString : null;

                    // A StorageFile in the configuration takes priority over the path from the
                    // config file.
                    var fromFile = Configuration.StorageFile ?? new FileInfo(dbConfig);
                    var importFile = default(FileInfo);
                    if (!fromFile.Exists)
                    {
                        // Example: if C:\data\reports.db is missing, the import file becomes
                        // C:\data\reports.zip in the same folder.
                        importFile = new FileInfo(Path.Combine(fromFile.DirectoryName, Path.GetFileNameWithoutExtension(fromFile.FullName) + ".zip"));
                    }

                    // TemporaryExpirationPeriod evaluates to 900000. An existing database is not
                    // overwritten.
                    StorageBox = new StorageBox(_serviceContainer, new StorageConfiguration
                    {
                        DbFile = fromFile,
                        ImportFile = importFile,
                        TemporaryExpirationPeriod = 15 * 60 * 1000,
                        OverwriteExistingDatabase = false
                    });

                    // The factory reads StorageBox each time the engine is resolved, so a later
                    // restart's StorageBox is returned.
                    _serviceContainer.Insert<TeslaDb.Common.IDocumentEngine>(() => StorageBox.Store);

                    // Each Start adds a new handler. Because it reads the property when the domain
                    // unloads, it disposes the StorageBox that exists then, or nothing if Stop
                    // already nulled it.
                    AppDomain.CurrentDomain.DomainUnload += (domain, args) => StorageBox?.Dispose();
                }
                catch (Exception e)
                {
                    TraceException(Resources.SR.StorageHostStartError, e, errorHandler);
                    throw;
                }
            }

            using (new TraceBlock(DiagContext.RestApi, Resources.SR.RestApiHostStarting, Resources.SR.RestApiHostStarted))
            {
                try
                {
                    // Port and site directory come from the configuration, or from the default
                    // instance when none was given.
                    RestApiServer = new RestApiServer(_serviceContainer, new RestApiServer.Config
                    {
                        Port = Configuration.RestServerPort,
                        SiteDirectory = Configuration.SiteDirectoy
                    });

                    // Like the storage handler, this one reads the property at unload time.
                    AppDomain.CurrentDomain.DomainUnload += (domain, args) => RestApiServer?.Dispose();
                }
                catch (Exception e)
                {
                    TraceException(Resources.SR.RestApiHostStartError, e, errorHandler);
                    throw;
                }
            }

            using (new TraceBlock(DiagContext.Controller, Resources.SR.DiagnosticHostStarting, Resources.SR.DiagnosticHostStarted))
            {
                try
                {
                    // The diagnostics host is configured from two DiagnosticsFixture types, one
                    // from this namespace and one from Storage.
                    DiagnosticsHost = new DiagnosticServiceHost(new ConfigurationProvider(typeof(DiagnosticsFixture), typeof(QuaveRen.Server.Storage.DiagnosticsFixture)));

                    // The shared extension and the Faulted handler are attached before Open, so
                    // they are in place for the host's whole open lifetime.
                    DiagnosticsHost.Extensions.Add(_serviceContainerHostExtension);
                    DiagnosticsHost.Faulted += (sender, args) => TraceServiceFault(Resources.SR.DiagnosticHostError, errorHandler);
                    DiagnosticsHost.Open();

                }
                catch (Exception e)
                {
                    TraceException(Resources.SR.DiagnosticHostStartError, e, errorHandler);
                    throw;
                }
            }

            using (new TraceBlock(DiagContext.Controller, Resources.SR.ControllerHostStarting, Resources.SR.ControllerHostStarted))
            {
                try
                {
                    // Ar8SDbUpgrade.Upgrade runs before the controller host is built. A throw here
                    // is reported as a controller host start error.
                    Ar8SDbUpgrade.Upgrade();
                    // This ServiceHost constructor takes a single service instance, so every call
                    // is served by this one ControllerServiceImpl.
                    _controllerServiceHost = new ServiceHost(new ControllerServiceImpl(_serviceContainer));
                    _controllerServiceHost.Extensions.Add(_serviceContainerHostExtension);
                    _controllerServiceHost.Extensions.Add(new ControllerServiceExtension());
                    _controllerServiceHost.Faulted += (sender, args) => TraceServiceFault(Resources.SR.ControllerHostError, errorHandler);
                    _controllerServiceHost.Open();

                }
                catch (Exception e)
                {
                    TraceException(Resources.SR.ControllerHostStartError, e, errorHandler);
                    throw;
                }
            }
        }

        /// <summary>
        /// Logs the message and the stack trace, then walks the InnerException chain, logging each
        /// inner message and stack trace.
        /// </summary>
        private static void TraceException(string message, Exception e, Action<string> errorHandler)
        {
            DiagContext.Controller.TraceError(message, e.Message);
            DiagContext.Controller.TraceInformation(Resources.SR.StackTrace, Environment.NewLine + e.StackTrace);

            for (var inner = e.InnerException; inner != null; inner = inner.InnerException)
            {
                DiagContext.Controller.TraceInformation(Resources.SR.InnerException, Environment.NewLine + inner.Message);
                DiagContext.Controller.TraceInformation(Resources.SR.InnerStackTrace, Environment.NewLine + inner.StackTrace);
            }

            // The handler always receives ControllerHostStartError formatted with the exception,
            // whichever phase failed; the phase-specific message goes only to the trace.
            if (errorHandler != null)
                errorHandler(string.Format(Resources.SR.ControllerHostStartError, e));
        }

        /// <summary>
        /// Runs from a host's Faulted event. It logs the message and forwards the same text to the
        /// handler passed to Start.
        /// </summary>
        private static void TraceServiceFault(string message, Action<string> errorHandler)
        {
            DiagContext.Controller.TraceError(message);

            if (errorHandler != null)
                errorHandler(message);
        }

        /// <summary>
        /// Stops the report server.
        /// </summary>
        public void Stop()
        {
            // The REST API and storage are stopped only when StorageBox is set, and the REST API
            // is stopped first.
            if (StorageBox != null)
            {
                // Stop rest api only if controller storage is working.
                if (RestApiServer != null)
                {
                    try
                    {
                        // The field is nulled only after Dispose returns. If Dispose throws, the
                        // reference stays and the error goes to the storage trace.
                        RestApiServer.Dispose();
                        RestApiServer = null;

                        DiagContext.RestApi.TraceVerbose("A rest api service was stopped.");
                    }
                    catch (Exception e)
                    {
                        DiagContext.Storage.TraceError("Failed to stop a rest api service." + e.Message);
                    }
                }

                // Stop storage engine.
                try
                {
                    // Storage failures are logged but not rethrown, so the WCF hosts below are
                    // still closed.
                    StorageBox.Dispose();
                    StorageBox = null;

                    DiagContext.Storage.TraceVerbose("A storage service was stopped.");
                }
                catch (Exception e)
                {
                    DiagContext.Storage.TraceError("Failed to stop a storage service." + e.Message);
                }
            }

            // Stop controller service

            if (_controllerServiceHost != null)
            {
                // A faulted WCF host cannot be closed cleanly, so it is aborted instead.
                if (_controllerServiceHost.State == CommunicationState.Faulted)
                    _controllerServiceHost.Abort();
                else
                    _controllerServiceHost.Close();

                // Both extensions are removed, so the shared ServiceContainerHostExtension can be
                // added to the hosts of the next Start.
                _controllerServiceHost.Extensions.Remove(_controllerServiceHost.Extensions.Find<ControllerServiceExtension>());
                _controllerServiceHost.Extensions.Remove(_serviceContainerHostExtension);
                _controllerServiceHost = null;

                DiagContext.Controller.TraceVerbose(Resources.SR.ControllerHostStopped);
            }

            // Stop diagnostics host
            if (DiagnosticsHost != null)
            {
                // Same pattern as the controller host. Only the shared extension was added here,
                // so only it is removed.
                if (DiagnosticsHost.State == CommunicationState.Faulted)
                    DiagnosticsHost.Abort();
                else
                    DiagnosticsHost.Close();

                DiagnosticsHost.Extensions.Remove(_serviceContainerHostExtension);
                DiagnosticsHost = null;

                DiagContext.Controller.TraceVerbose(Resources.SR.DiagnosticHostStopped);
            }
        }

        /// <summary>
        /// Dispose object.
        /// </summary>
        public void Dispose()
        {
            // Dispose is only Stop, so the object can still be started again afterwards.
            Stop();
        }


        /// <summary>
        /// Activates the product.
        /// </summary>
        /// <param name="serialKey"></param>
        /// <returns></returns>
        public string[] Activate(string serialKey)
        {
            // Activates for this controller's own subject id.
            return Activate(serialKey, SubjectFactory.GetControllerId());
        }

        /// <summary>
        /// Activates the product.
        /// </summary>
        /// <param name="serialKey"></param>
        /// <param name="subjectId"></param>
        /// <returns></returns>
        public string[] Activate(string serialKey, Guid subjectId)
        {
            // Returns null when no license manager is registered, or when the subject is already
            // activated. No request is sent in either case.
            var licenseManager = _serviceContainer.Get<ILicenseManager>();
            if (licenseManager == null)
                return null;

            if (licenseManager.GetLicenseStatus(subjectId) == LicenseStatus.Activated)
                return null; // Service is already licensed!

            // The license manager derives the authentication number from the serial key. It is
            // sent along with the key and returned to the caller.
            var authNumber = licenseManager.GetActivationKey(serialKey);

            // The body is sent as a URL-encoded form in UTF-8.
            using (var webClient = new WebClient { Encoding = Encoding.UTF8 })
            {
                webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // These fields reproduce a postback of the activation page's send button: client
                // time in invariant yyyy/MM/dd HH:mm:ss, the button's event target, fixed
                // page-state values, and the two key fields.
                var data = new Dictionary<string, string>
                {
                    { "__CLIENTTIME",           DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) },
                    { "__EVENTTARGET",          "ctl00$mainBody$btnSendRequest" },
                    { "__VIEWSTATE",            "/wEPDwUJNjkxMzg1MTc2D2QWAmYPZBYCAgMPZBYIAgMPZBYCAgEPZBYCAgUPEGQQFQMG5Lit5paHB0VuZ2xpc2gJ5pel5pys6KqeFQMCemgCZW4CamEUKwMDZ2dnFgECAWQCCQ8PFgIeBFRleHQFF0FjdGl2YXRpb24gUmVxdWVzdCBGb3JtZGQCCw9kFgICAQ9kFhACAQ8PFgIeB1Zpc2libGVoZGQCBw8PFgQfAAUYODU3NjQ3MDA0OTUzMTcwMDU0NzAwNDk5Hg9EaXNhYmxlRW50ZXJLZXlnFgQeCm9ua2V5cHJlc3MFvARDaGVja0ludmFsaWRDaGFyYWN0ZXJDb2RlcyhldmVudCx0aGlzLCBuZXcgQXJyYXkoOTcsNDQsOTgsNDQsOTksNDQsMTAwLDQ0LDEwMSw0NCwxMDIsNDQsMTAzLDQ0LDEwNCw0NCwxMDUsNDQsMTA2LDQ0LDEwNyw0NCwxMDgsNDQsMTA5LDQ0LDExMCw0NCwxMTEsNDQsMTEyLDQ0LDExMyw0NCwxMTQsNDQsMTE1LDQ0LDExNiw0NCwxMTcsNDQsMTE4LDQ0LDExOSw0NCwxMjAsNDQsMTIxLDQ0LDEyMiw0NCw2NSw0NCw2Niw0NCw2Nyw0NCw2OCw0NCw2OSw0NCw3MCw0NCw3MSw0NCw3Miw0NCw3Myw0NCw3NCw0NCw3NSw0NCw3Niw0NCw3OCw0NCw3OSw0NCw4MCw0NCw4MSw0NCw4Miw0NCw4Myw0NCw4NCw0NCw4NSw0NCw4Niw0NCw4Nyw0NCw4OCw0NCw4OSw0NCw5MCw0NCwzMyw0NCw2NCw0NCwzNSw0NCwzNiw0NCwzNyw0NCw5NCw0NCwzOCw0NCw0Miw0NCw0MCw0NCw0MSw0NCw5NSw0NCw0Myw0NCw2MSw0NCw1OCw0NCw1OSw0NCw0Niw0NCwzOSw0NCw2MCw0NCw2Miw0NCw2Myw0NCw0Nyw0NCwxMjQsNDQsOTIsNDQsMTI1LDQ0LDEyMyw0NCw5Myw0NCw5MSw0NCw5MiwzNCw2MCw2MSw2MiwzOCwzOSksZmFsc2UpOx4Jb25LZXlEb3duBcABdmFyIGUgPSBldmVudCB8fCB3aW5kb3cuZXZlbnQ7dmFyIGtleSA9IHdpbmRvdy5ldmVudCA/IGUua2V5Q29kZSA6IGUud2hpY2g7aWYoa2V5PT0xMyl7aWYgKHdpbmRvdy5ldmVudCkge2UuY2FuY2VsPXRydWU7ZS5yZXR1cm5WYWx1ZSA9IGZhbHNlO30gZWxzZSB7IGUuc3RvcFByb3BhZ2F0aW9uKCk7ZS5wcmV2ZW50RGVmYXVsdCgpO319ZAIJD2QWAgIBDw8WAh4HVG9vbFRpcAXTAUVudGVyIHRoZSBQcm9kdWN0IEtleS4gWW91IGNhbiBhbHNvIHR5cGUgaHlwaGVucyAoLSkgYW5kIHNwYWNlcyBiZXR3ZWVuIHRoZSBkaWdpdHMgdGhhdCBmb3JtIHRoZSBQcm9kdWN0IEtleS4gTm90ZSB0aGF0IHlvdSBjYW5ub3QgdHlwZSBhbnkgb3RoZXIgY2hhcmFjdGVyIG90aGVyIHRoYW4gZGlnaXRzLCBoeXBoZW5zIGFuZCBzcGFjZXMgaW4gdGhpcyB0ZXh0IGJveC5kZAINDw8WBB8ABRgzOTMxOTUxMjIwNTkwMzk2NjEwMjAxNzUfAmcWBB8DBbwEQ2hlY2tJbnZhbGlkQ2hhcmFjdGVyQ29kZXMoZXZlbnQsdGhpcywgbmV3IEFycmF5KDk3LDQ0LDk4LDQ0LDk5LDQ0LDEwMCw0NCwxMDEsNDQsMTAyLDQ0LDEwMyw0NCwxMDQsNDQsMTA1LDQ0LDEwNiw0NCwxMDcsNDQsMTA4LDQ0LDEwOSw0NCwxMTAsNDQsMTExLDQ0LDExMiw0NCwxMTMsNDQsMTE0LDQ0LDExNSw0NCwxMTYsNDQsMTE3LDQ0LDExOCw0NCwxMTksNDQsMTIwLDQ0LDEyMSw0NCwxMjIsNDQsNjUsNDQsNjYsNDQsNjcsNDQsNjgsNDQsNjksNDQsNzAsNDQsNzEsNDQsNzIsNDQsNzMsNDQsNzQsNDQsNzUsNDQsNzYsNDQsNzgsNDQsNzksNDQsODAsNDQsODEsNDQsODIsNDQsODMsNDQsODQsNDQsODUsNDQsODYsNDQsODcsNDQsODgsNDQsODksNDQsOTAsNDQsMzMsNDQsNjQsNDQsMzUsNDQsMzYsNDQsMzcsNDQsOTQsNDQsMzgsNDQsNDIsNDQsNDAsNDQsNDEsNDQsOTUsNDQsNDMsNDQsNjEsNDQsNTgsNDQsNTksNDQsNDYsNDQsMzksNDQsNjAsNDQsNjIsNDQsNjMsNDQsNDcsNDQsMTI0LDQ0LDkyLDQ0LDEyNSw0NCwxMjMsNDQsOTMsNDQsOTEsNDQsOTIsMzQsNjAsNjEsNjIsMzgsMzkpLGZhbHNlKTsfBAXAAXZhciBlID0gZXZlbnQgfHwgd2luZG93LmV2ZW50O3ZhciBrZXkgPSB3aW5kb3cuZXZlbnQgPyBlLmtleUNvZGUgOiBlLndoaWNoO2lmKGtleT09MTMpe2lmICh3aW5kb3cuZXZlbnQpIHtlLmNhbmNlbD10cnVlO2UucmV0dXJuVmFsdWUgPSBmYWxzZTt9IGVsc2UgeyBlLnN0b3BQcm9wYWdhdGlvbigpO2UucHJldmVudERlZmF1bHQoKTt9fWQCDw9kFgICAQ8PFgIfBQX9AUVudGVyIHRoZSBBdXRoZW50aWNhdGlvbiBOdW1iZXIgc2hvd24gYnkgdGhlIHNvZnR3YXJlLiBZb3UgY2FuIGFsc28gdHlwZSBoeXBoZW5zICgtKSBhbmQgc3BhY2VzIGJldHdlZW4gdGhlIGRpZ2l0cyB0aGF0IGZvcm0gdGhlIEF1dGhlbnRpY2F0aW9uIE51bWJlci4gTm90ZSB0aGF0IHlvdSBjYW5ub3QgdHlwZSBhbnkgb3RoZXIgY2hhcmFjdGVyIG90aGVyIHRoYW4gZGlnaXRzLCBoeXBoZW5zIGFuZCBzcGFjZXMgaW4gdGhpcyB0ZXh0IGJveC5kZAITDw8WAh4UVmFsaWRhdGlvbkV4cHJlc3Npb24FD15bYS16QS1aMC05LSBdKmRkAhcPDxYCHwYFD15bYS16QS1aMC05LSBdKmRkAhkPD2QWAh4Hb25jbGljawWuAWlmICh0eXBlb2YoUGFnZV9DbGllbnRWYWxpZGF0ZSkgPT0gJ2Z1bmN0aW9uJykgeyBpZiAoUGFnZV9DbGllbnRWYWxpZGF0ZSgpID09IGZhbHNlKSB7IHJldHVybiBmYWxzZTsgfX0gdGhpcy5kaXNhYmxlZCA9IHRydWU7X19kb1Bvc3RCYWNrKCdjdGwwMCRtYWluQm9keSRidG5TZW5kUmVxdWVzdCcsJycpO2QCDQ9kFgICAQ9kFgYCAQ8PFgIfAAUHVmVyc2lvbmRkAgMPDxYCHwAFBzEuMi4wLjBkZAIFDw8WAh8ABSgyMDE2IEdyYXBlQ2l0eSBJbmMuIEFsbCByaWdodHMgcmVzZXJ2ZWQuZGRkLGQ8U3nZUkXGjinS/JisJCw8BE0=" },
                    { "__VIEWSTATEGENERATOR",   "493ADB87" },
                    { "__EVENTVALIDATION",      "/wEdAAgizBIA4PLzW+JVQKH5BrT54Dv02nfftoEUg86gAx8ZxbHj8H+3Oiwza9vsB8Zararv1DxTM4vQMvap7UHD8nBmLt6JmIwfQE9YTgG2/Lu+I3e2KOoHzKqzjc//PhQryKumqqE+hlA70IEgIkzGhaxEv66efyAaP6OMhtNDly7FvP7h4i99lUGT4U5LCVKA81i/x899" },
                    { "ctl00$mainBody$txtProductKey", serialKey },
                    { "ctl00$mainBody$txtAuthenticationNumber", authNumber }
                };

                // Each key and value is escaped, then the pairs are joined with "&". Example: a
                // key "ctl00$x" with value "1 2" becomes "ctl00%24x=1%202".
                var postData = string.Join("&", data.Select(pair => string.Format("{0}={1}", Uri.EscapeDataString(pair.Key), Uri.EscapeDataString(pair.Value))));
                // The configured address takes the serial key as {0} and the authentication number
                // as {1}.
                var address = string.Format(Settings.ActivationAddress, serialKey, authNumber);
                var response = webClient.UploadData(address, "POST", Encoding.UTF8.GetBytes(postData));

                var html = Encoding.UTF8.GetString(response);

                // Success is decided by this span holding digits only; the first match's digits
                // become the license key.
                var licenseKeyRegex = new Regex(@"<span id=""mainBody_txtLicenseKey"">(\d+)</span>");
                var match = licenseKeyRegex.Match(html);
                if (!match.Success)
                {
                    // Error occurred!
                    var errorRegex = new Regex(@"<span id=""mainBody_lblErrorMessage"" class=""mandatory"">(.+)</span>");
                    // If the license span is missing, the error span's text is put into the thrown
                    // message, or "Unknown error" if that span is also missing.
                    match = errorRegex.Match(html);
                    throw new Exception(string.Format("Failed to obtain license key from activation server: {0}", match.Success ? match.Groups[1].Value : "Unknown error"));
                }

                var licenseKey = match.Groups[1].Value;
                // The license is stored only after a key was found in the response.
                licenseManager.AddLicense(serialKey, authNumber, licenseKey);

                // Activate all the agents.
                ActivateAgents();
                // Returns the serial key, authentication number and license key, in that order.
                return new[] { serialKey, authNumber, licenseKey };
            }
        }

        /// <summary>
        /// Activates the product.
        /// </summary>
        /// <param name="serialKey"></param>
        public void Activate(string serialKey, string authKey, string licenseKey)
        {
            // Stores a key set obtained elsewhere, with no web request, for the controller's own
            // subject id.
            Activate(serialKey, authKey, licenseKey, SubjectFactory.GetControllerId());
        }

        /// <summary>
        /// Activates the product.
        /// </summary>
        /// <param name="serialKey"></param>
        /// <param name="subjectId"></param>
        public void Activate(string serialKey, string authKey, string licenseKey, Guid subjectId)
        {
            // As in the online overload, the method does nothing when no license manager exists or
            // the subject is already activated.
            var licenseManager = _serviceContainer.Get<ILicenseManager>();
            if (licenseManager == null)
                return;

            if (licenseManager.GetLicenseStatus(subjectId) == LicenseStatus.Activated)
                return; // Service is already licensed!

            // subjectId is used only for the status check; AddLicense receives just the three
            // strings.
            licenseManager.AddLicense(serialKey, authKey, licenseKey);

            // Activate all the agents.
            ActivateAgents();
        }

        /// <summary>
        /// Does nothing if either the license manager or the controller service is not registered.
        /// Otherwise it activates the id of each agent state the controller reports.
        /// </summary>
        private void ActivateAgents()
        {
            var licenseManager = _serviceContainer.Get<ILicenseManager>();
            if (licenseManager == null)
                return;

            var controllerService = _serviceContainer.Get<IControllerService>();
            if (controllerService == null)
                return;

            var agentStates = controllerService.QueryAgentStates();
            foreach (var state in agentStates)
            {
                licenseManager.Activate(state.Id);
            }
        }
        #endregion

        #region Explicit Implementation

        /// <summary>
        /// Set by the constructor to a MemoryMonitor built with Settings.MemoryLimit.
        /// </summary>
        MemoryMonitor IMonitorable.MemoryMonitor { get; set; }

        /// <summary>
        /// Start runs with the default trace error handler, and because Start calls Stop first,
        /// this is a full stop-and-start.
        /// </summary>
        void IMonitorable.Restart(string reason)
        {
            DiagContext.Controller.TraceVerbose("Server is restarting with reason: " + reason);
            Start();
        }

        /// <summary>
        /// Nothing needs doing before a restart.
        /// </summary>
        void IMonitorable.BeforeRestarted()
        {
        }

        #endregion
    }
}
