/*
 * Hosts a document store and its REST API in a throwaway temp directory for integration tests. The
 * constructor fills a service container with a counting licence manager, an in-memory
 * configuration, and factories that read Box only when they are resolved. Start then opens the
 * store file and serves the API on a free loopback port. AddUser writes users straight into the
 * store; Login and the client helpers go through HTTP. Dispose stops the API, closes the store and
 * deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.RestApi;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using QuaveRen.Server.Configuration;
using QuaveRen.Tests.Core;
using TeslaDb.Client;
using TeslaDb.Common;

namespace QuaveRen.Tests.Storage
{
    /// <summary>
    /// A licence manager for the tests: it answers the status it is given and counts the calls
    /// (the server's licence checks stay; the tests start behind them).
    /// </summary>
    internal sealed class TestLicenseManager : ILicenseManager
    {
        /// <summary>
        /// Returned by GetLicenseStatus; a test can change it to reach the server's other licence
        /// states.
        /// </summary>
        public LicenseStatus Status = LicenseStatus.Activated;
        /// <summary>
        /// Each method appends its name here, plus the serial key where it takes one, so a test can
        /// assert which calls arrived and in what order.
        /// </summary>
        public readonly List<string> Calls = new List<string>();

        public IEnumerable<LicenseInfo> GetLicenses() { Calls.Add("GetLicenses"); return new LicenseInfo[0]; }
        public string GetActivationKey(string serialKey) { Calls.Add("GetActivationKey " + serialKey); return null; }
        /// <summary>
        /// Records the call, then always throws, so every attempt to add a licence through the
        /// server fails.
        /// </summary>
        public void AddLicense(string serialKey, string activationKey, string licenseKey) { Calls.Add("AddLicense " + serialKey); throw new InvalidOperationException("The licence key is not valid."); }
        public void RemoveLicense(string serialKey) { Calls.Add("RemoveLicense " + serialKey); }
        public void Activate(Guid subjectId) { Calls.Add("Activate"); }
        public void Deactivate(Guid subjectId) { Calls.Add("Deactivate"); }
        public LicenseStatus GetLicenseStatus(Guid subjectId) { Calls.Add("GetLicenseStatus"); return Status; }
        public LicenseInfo GetLicenseInfo(Guid subjectId) { Calls.Add("GetLicenseInfo"); return null; }
    }

    /// <summary>Storage and its REST API on a free port of 127.0.0.1, as the controller starts them.</summary>
    internal sealed class StorageServer : IDisposable
    {
        /// <summary>
        /// Each instance gets its own directory, named from a new GUID in N format (32 hex digits,
        /// no dashes), so servers in parallel do not share a store file.
        /// </summary>
        public readonly string Directory = Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid().ToString("N"));
        public readonly ServiceContainer Services = new ServiceContainer();
        public readonly TestLicenseManager Licenses = new TestLicenseManager();
        public readonly MemoryConfiguration Configuration = new MemoryConfiguration();
        public StorageBox Box;
        public RestApiServer Api;
        public string Endpoint;

        public StorageServer(FileInfo importFile = null, bool start = true)
        {
            System.IO.Directory.CreateDirectory(Directory);
            Services.Insert<ILicenseManager>(Licenses);
            Services.Insert<IConfiguration>(Configuration);
            // These lambdas read Box when they are invoked, not now, so they can be registered
            // before Start creates the store.
            Services.Insert<IDocumentEngine>(() => Box.Store);
            Services.Insert<ISecurityProvider>(() => new DefaultSecurityProvider(Box.Store));
            // With start false, Box, Api and Endpoint stay null until a test calls Start itself.
            if (start) Start(importFile);
        }

        public FileInfo DbFile => new FileInfo(Path.Combine(Directory, "storage.db"));

        public void Start(FileInfo importFile = null)
        {
            Box = new StorageBox(Services, new StorageConfiguration { DbFile = DbFile, ImportFile = importFile, TemporaryExpirationPeriod = 60000 });
            // Example: if the free port is 5123, Endpoint ends with :5123/api/, the base that
            // every client helper uses.
            var port = CoreTestHelpers.FreePort();
            Api = new RestApiServer(Services, new RestApiServer.Config { Port = port });
            Endpoint = "http://127.0.0.1:" + port + "/api/";
        }

        public void AddUser(string name, string password, params string[] roles)
        {
            using (var session = Box.Store.OpenSession(Users.LocalAdmin))
            {
                // The password is stored hashed and the mail address is derived from the name. The
                // user exists only once ApplyChanges commits.
                session.GetCollection<User>().Add(new User { Name = name, Email = name + "@mail.test", Password = DefaultSecurityProvider.HashPassword(password), Roles = roles });
                session.ApplyChanges();
            }
        }

        /// <summary>Calls of the API outside "docs/" (accounts, licences, server info).</summary>
        public RestClient Api_(string token = null) => new RestClient(RestErrorHandler.ErrorCodeHandle, Endpoint, token);

        /// <summary>
        /// Logs in without a token and returns the token field of the JSON reply, for use with Api_
        /// or Client.
        /// </summary>
        public string Login(string name, string password) =>
            Api_().Json("POST", "accounts/login", new { userName = name, password }).Value<string>("token");

        public RestStorageClient Client(string token) => new RestStorageClient(token, QuaveRen.Server.Auditing.AuditRequestSource.RestApi, Endpoint);

        public void Dispose()
        {
            // The API is disposed before the store behind it. An IOException while deleting the
            // directory is swallowed; other exceptions propagate.
            Api?.Dispose();
            Box?.Dispose();
            try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
        }
    }
}
