/*
 * Runs the admin web site as a child mono process for the tests. Start builds a site folder under
 * the controller fixture's directory out of symbolic links into the repository, rewrites a copy of
 * web.config so its service addresses point at the fixture's ports, and seeds an administrator and
 * a plain user in the document store. It then launches QuaveRen.SiteHost.exe on a free port and
 * blocks until a static file is served. SiteClient plays the browser against BaseUrl, keeping
 * cookies and re-posting each page's hidden ASP.NET form state, so that postbacks and wizard steps
 * carry on from the page they came from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Security;
using QuaveRen.Tests.Controller;
using TeslaDb.Common;

namespace QuaveRen.Tests.Site
{
    /// <summary>
    /// The admin site (site/ of the repository) served by QuaveRen.SiteHost from a temporary folder
    /// whose web.config points at the test controller (ControllerFixture); one per test run.
    /// </summary>
    internal static class SiteHost
    {
        public const string Admin = "siteadmin";
        public const string AdminPassword = "admin-pw";
        public const string User = "siteuser";
        public const string UserPassword = "user-pw";

        /// <summary>
        /// Sync guards _process across Start and the shutdown handlers. The lock is held for the
        /// whole startup, so a second caller waits until the site answers and then returns at the
        /// null check.
        /// </summary>
        private static readonly object Sync = new object();
        private static Process _process;

        public static string BaseUrl { get; private set; }

        public static void Start(ControllerFixture controller)
        {
            lock (Sync)
            {
                // After the first launch, every later call returns here with BaseUrl already set,
                // so all tests share one host.
                if (_process != null)
                    return;

                var root = Repository();
                var folder = Path.Combine(controller.Directory, "adminsite");
                Directory.CreateDirectory(folder);
                // The links let the site run straight from the repository's site/admin and
                // build/bin folders, so rebuilt binaries and edited pages need no copy.
                Link(Path.Combine(root, "site", "admin"), Path.Combine(folder, "admin"));
                Link(Path.Combine(root, "build", "bin"), Path.Combine(folder, "bin"));
                // The security-provider plug-ins where web.config looks for them (../build/SecurityProviders).
                Link(Path.Combine(root, "build"), Path.Combine(controller.Directory, "build"));
                // Each Replace swaps an address written into the repository's web.config for the
                // fixture's own. The controller address has ControllerService removed, leaving the
                // base address that web.config holds. String.Replace leaves the text unchanged
                // when the old value is absent, so if a default in web.config changes, the
                // matching Replace has no effect.
                var config = File.ReadAllText(Path.Combine(root, "site", "web.config"))
                    .Replace("http://localhost:42011/api/", "http://localhost:" + controller.RestPort + "/api/")
                    .Replace("net.tcp://localhost:7923/", ControllerFixture.ControllerAddress.Replace("ControllerService", string.Empty))
                    .Replace("net.tcp://localhost:7926/DiagnosticService", ControllerFixture.DiagnosticsAddress);
                File.WriteAllText(Path.Combine(folder, "web.config"), config);

                // Users are seeded before the site starts. AddUser skips a name that is already
                // present, so a reused store keeps one record per user. The plain user is passed
                // no roles.
                AddUser(controller, Admin, AdminPassword, Role.AdministratorRole);
                AddUser(controller, User, UserPassword);

                var port = ControllerFixture.FreePort();
                BaseUrl = "http://127.0.0.1:" + port;
                _process = Process.Start(new ProcessStartInfo("mono",
                    string.Format("\"{0}\" --address 127.0.0.1 --port {1} --root \"{2}\" --nonstop", Path.Combine(root, "build", "bin", "QuaveRen.SiteHost.exe"), port, folder))
                {
                    // Shell execution must be off for redirection. The redirected streams are
                    // drained below, because an unread pipe can fill and stall the child.
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                // The host's output goes to a log beside the site (its restarts and errors).
                var log = TextWriter.Synchronized(new StreamWriter(Path.Combine(folder, "sitehost.log"), true) { AutoFlush = true });
                // e.Data is null once a stream closes, so only real lines reach the log. The
                // writer is synchronized because the two handlers can run on different threads.
                _process.OutputDataReceived += (sender, e) => { if (e.Data != null) log.WriteLine(e.Data); };
                _process.ErrorDataReceived += (sender, e) => { if (e.Data != null) log.WriteLine(e.Data); };
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
                // Nothing else stops the host, so it is killed when the test domain unloads or the
                // process exits.
                AppDomain.CurrentDomain.DomainUnload += (sender, e) => Stop();
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => Stop();
                // A WebException here comes from a request that got no response, meaning the site
                // is not listening yet, and it counts as not ready. The poll succeeds once
                // admin.css comes back with 200; 30000 is passed to Eventually.
                ControllerFixture.Eventually(() =>
                {
                    try
                    {
                        return new SiteClient().Get("/admin/admin.css").Status == 200;
                    }
                    catch (WebException)
                    {
                        return false;
                    }
                }, 30000);
            }
        }

        /// <summary>
        /// Kills the host only while it is still running, then clears _process so that a later
        /// Start would launch a new one.
        /// </summary>
        private static void Stop()
        {
            lock (Sync)
            {
                if (_process != null && !_process.HasExited)
                    _process.Kill();
                _process = null;
            }
        }

        /// <summary>
        /// Opens a session as Users.LocalAdmin, scans all users and adds one only when no user has
        /// that name. The stored password is DefaultSecurityProvider.HashPassword of the given
        /// text, and the e-mail is the name at example.test, which the recovery test posts back.
        /// </summary>
        private static void AddUser(ControllerFixture controller, string name, string password, params string[] roles)
        {
            using (var session = controller.Container.Get<IDocumentEngine>().OpenSession(Users.LocalAdmin))
            {
                if (!session.GetCollection<User>().AsEnumerable().Any(x => x.Name == name))
                {
                    session.GetCollection<User>().Add(new User { Name = name, Email = name + "@example.test", Password = DefaultSecurityProvider.HashPassword(password), Roles = roles });
                    session.ApplyChanges();
                }
            }
        }

        /// <summary>
        /// Directory.Exists follows a symbolic link, so an existing link to a folder is left alone.
        /// The ln -s call is waited on so that the link exists before it is used.
        /// </summary>
        private static void Link(string target, string link)
        {
            if (!Directory.Exists(link))
                Process.Start("ln", string.Format("-s \"{0}\" \"{1}\"", target, link)).WaitForExit();
        }

        /// <summary>
        /// Walks up from the test binaries' folder to the first ancestor that holds a site folder,
        /// and returns null when none does.
        /// </summary>
        private static string Repository()
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (directory != null && !Directory.Exists(Path.Combine(directory.FullName, "site")))
                directory = directory.Parent;
            return directory?.FullName;
        }
    }

    /// <summary>
    /// A browser's part: cookies, GET, and POST of a page's form with some of its fields set.
    /// </summary>
    internal sealed class SiteClient
    {
        /// <summary>
        /// Public so a test can plant a cookie, such as an auth token, before the first request.
        /// </summary>
        public readonly CookieContainer Cookies = new CookieContainer();

        public Response Get(string path) => Send("GET", path, null);

        /// <summary>
        /// Posts the form of the page with its hidden fields, the given fields (names ending with
        /// the given keys) and the given event target.
        /// </summary>
        public Response Post(string path, Response page, IDictionary<string, string> fields, string eventTarget = "")
        {
            // Values are gathered in a fixed order: hidden inputs, then checked radio buttons,
            // then __EVENTTARGET, then the caller's fields. A later write replaces an earlier one
            // with the same name.
            var values = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(page.Body, "<input[^>]*type=\"hidden\"[^>]*>"))
                values[Attribute(m.Value, "name")] = WebUtility.HtmlDecode(Attribute(m.Value, "value") ?? string.Empty);
            // A browser posts the checked radio buttons too (server RadioButtons validate theirs).
            foreach (Match m in Regex.Matches(page.Body, "<input[^>]*type=\"radio\"[^>]*checked=\"checked\"[^>]*>"))
                values[Attribute(m.Value, "name")] = WebUtility.HtmlDecode(Attribute(m.Value, "value") ?? string.Empty);
            values["__EVENTTARGET"] = eventTarget;
            foreach (var field in fields)
                values[page.Name(field.Key) ?? field.Key] = field.Value;
            // Names and values are both percent-encoded with Uri.EscapeDataString to build the
            // form body.
            var body = string.Join("&", values.Where(x => x.Key != null).Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value ?? string.Empty)));
            return Send("POST", path, body);
        }

        private Response Send(string method, string path, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(SiteHost.BaseUrl + path);
            request.Method = method;
            // Redirects are not followed so that tests can assert on the 302 status and the
            // Location header.
            request.AllowAutoRedirect = false;
            request.CookieContainer = Cookies;
            request.Timeout = 60000;
            if (body != null)
            {
                request.ContentType = "application/x-www-form-urlencoded";
                var bytes = Encoding.UTF8.GetBytes(body);
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            // An HTTP error status raises a WebException that carries a response, and that
            // response is returned like any other so that 404 and error pages can be checked. A
            // failure with no response, such as a refused connection, still throws.
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return new Response((int)response.StatusCode, response.Headers["Location"], reader.ReadToEnd());
        }

        private static string Attribute(string tag, string name)
        {
            // Reads a double-quoted attribute from a single tag, or returns null when the tag
            // lacks it.
            var m = Regex.Match(tag, name + "=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        internal sealed class Response
        {
            public Response(int status, string location, string body)
            {
                Status = status;
                Location = location;
                Body = body;
            }

            public int Status { get; }

            public string Location { get; }

            public string Body { get; }

            /// <summary>The full name of the form field whose name ends with "$" + key.</summary>
            public string Name(string key)
            {
                // Returns the first field on the page whose name ends in "$" + key; for a field
                // named A$B$UserName, Name("UserName") yields A$B$UserName. It returns null when
                // no field matches, which the tests use to check that a form is absent.
                var m = Regex.Match(Body, "name=\"([^\"]*\\$" + Regex.Escape(key) + ")\"");
                return m.Success ? m.Groups[1].Value : null;
            }

            /// <summary>The postback target of the link button whose id ends with the key.</summary>
            public string PostBackTarget(string key)
            {
                // The first alternative matches a __doPostBack call inside an attribute, where
                // quotes are encoded as &#39;, and the second matches plain quotes in script. The
                // target comes from whichever group matched.
                var m = Regex.Match(Body, "__doPostBack\\(&#39;([^&]*\\$" + Regex.Escape(key) + ")&#39;|__doPostBack\\('([^']*\\$" + Regex.Escape(key) + ")'");
                return m.Success ? (m.Groups[1].Success && m.Groups[1].Length > 0 ? m.Groups[1].Value : m.Groups[2].Value) : null;
            }
        }
    }
}
