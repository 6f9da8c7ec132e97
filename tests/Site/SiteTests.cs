/*
 * Drives the admin site end to end over HTTP: sign-in and sign-out, the first-run configuration
 * wizard, password recovery by mail, error pages and the dashboard keep-alive callback, the
 * extensionless single-page entry, and the admin cookie check. Each test gets a page with a
 * SiteClient and posts that same page back with fields set, so the hidden form state of one
 * response drives the next step. Users, roles and SMTP settings are changed through the controller
 * fixture's document store and configuration, which every test in the Controller collection
 * shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Management;
using QuaveRen.Server.Servicing;
using QuaveRen.Tests.Controller;
using QuaveRen.Tests.Core;
using TeslaDb.Common;
using Xunit;

namespace QuaveRen.Tests.Site
{
    /// <summary>
    /// The admin site's jobs, through HTTP to the site served from site/ (QuaveRen.SiteHost) against
    /// the test controller.
    /// </summary>
    [Collection("Controller")]
    public class SiteTests
    {
        private readonly ControllerFixture _controller;

        /// <summary>
        /// Start returns at once after the first test, so every test talks to the same site
        /// process.
        /// </summary>
        public SiteTests(ControllerFixture controller)
        {
            _controller = controller;
            SiteHost.Start(controller);
        }

        /// <summary>
        /// The GET supplies the form's hidden state. A successful sign-in answers 302, and a wrong
        /// password answers 200 with an error message.
        /// </summary>
        private static SiteClient.Response SignIn(SiteClient client, string user, string password)
        {
            var page = client.Get("/admin/login.aspx");
            return client.Post("/admin/login.aspx", page, new Dictionary<string, string>
            {
                { "UserName", user },
                { "Password", password },
                { "LoginButton", "Sign in" }
            });
        }

        [Fact]
        public void SignInShowsTheDashboardAndSignOutReturnsToTheLogin()
        {
            var client = new SiteClient();

            var login = client.Get("/admin/login.aspx");
            Assert.Equal(200, login.Status);
            Assert.NotNull(login.Name("LoginButton"));

            var refused = SignIn(client, SiteHost.Admin, "wrong");
            Assert.Equal(200, refused.Status);
            Assert.Contains("The user name or password is incorrect", refused.Body);

            var signedIn = SignIn(client, SiteHost.Admin, SiteHost.AdminPassword);
            Assert.Equal(302, signedIn.Status);
            Assert.EndsWith("/admin/dashboard.aspx", signedIn.Location);

            var dashboard = client.Get("/admin/dashboard.aspx");
            Assert.Equal(200, dashboard.Status);
            Assert.Matches("class=\"sw-menu\"[\\s\\S]*users.aspx", dashboard.Body);
            Assert.Matches("sw-reports[\\s\\S]*\\d+ reports", dashboard.Body);
            Assert.Contains("SideWinder.Pinger", dashboard.Body);

            // logout=true in the query signs the client out; the dashboard then redirects to the
            // extensionless /admin/login.
            var signedOut = client.Get("/admin/login.aspx?logout=true");
            Assert.Equal(200, signedOut.Status);
            Assert.NotNull(signedOut.Name("LoginButton"));
            var afterwards = client.Get("/admin/dashboard.aspx");
            Assert.Equal(302, afterwards.Status);
            Assert.EndsWith("/admin/login", afterwards.Location);
        }

        [Fact]
        public void TheConfigurationPageCreatesTheFirstAdministrator()
        {
            // The store is as a new one's: its administrators lose the role for the test.
            string[] admins = null;
            // Records the names of every user holding the administrator role before stripping it.
            // With no administrator in the store, login redirects to the configuration wizard.
            ChangeUsers(x => x.Roles != null && x.Roles.Contains(Role.AdministratorRole), x => x.Roles = x.Roles.Except(new[] { Role.AdministratorRole }).ToArray(), names => admins = names);
            try
            {
                var client = new SiteClient();
                Assert.EndsWith("/admin/configuration.aspx", client.Get("/admin/login.aspx").Location);
                var welcome = client.Get("/admin/configuration.aspx");
                // Each wizard step posts the previous response, so its hidden state tells the site
                // which step the buttons belong to. credentials is reused for every create call,
                // so each attempt starts from the same step.
                var credentials = client.Post("/admin/configuration.aspx", welcome, new Dictionary<string, string> { { "StartNextButton", "Next" } });
                Func<string, string, SiteClient.Response> create = (name, confirmation) => client.Post("/admin/configuration.aspx", credentials, new Dictionary<string, string>
                {
                    { "UserName", name },
                    { "Password", "first-pw" },
                    { "ConfirmPassword", confirmation },
                    { "Email", "first@example.test" },
                    { "StepNextButtonButton", "Next" }
                });
                // An empty name and a mismatched confirmation each stay on the step and show their
                // message. Only the third call moves on to the page linking licenses.aspx.
                Assert.Contains("User Name is required.", create("", "first-pw").Body);
                Assert.Contains("The Password and Confirmation Password must match.", create("first", "other").Body);
                var licence = create("first", "first-pw");
                Assert.Contains("href=\"licenses.aspx\"", licence.Body);
                var finish = client.Post("/admin/configuration.aspx", licence, new Dictionary<string, string> { { "FinishButton", "Next" } });
                Assert.EndsWith("/admin/login.aspx", client.Post("/admin/configuration.aspx", finish, new Dictionary<string, string> { { "ContinueButtonButton", "Next" } }).Location);

                Assert.Equal(302, SignIn(client, "first", "first-pw").Status);
                Assert.Equal(200, client.Get("/admin/dashboard.aspx").Status);
                // With an administrator present again, a fresh client gets an sw-info notice
                // instead of the wizard's start button.
                var refused = new SiteClient().Get("/admin/configuration.aspx");
                Assert.Contains("sw-info", refused.Body);
                Assert.Null(refused.Name("StartNextButton"));
            }
            finally
            {
                // Puts the role back on the recorded names, and leaves "first" in the store with
                // no roles, so later tests see only the original administrators.
                ChangeUsers(x => admins.Contains(x.Name), x => x.Roles = x.Roles.Concat(new[] { Role.AdministratorRole }).ToArray());
                ChangeUsers(x => x.Name == "first", x => x.Roles = new string[0]);
            }
        }

        /// <summary>
        /// Finds the matching users in one LocalAdmin session and hands their names to names before
        /// changing any of them. It then updates each user by id and applies all the changes
        /// together.
        /// </summary>
        private void ChangeUsers(Func<User, bool> which, Action<User> change, Action<string[]> names = null)
        {
            using (var session = _controller.Container.Get<IDocumentEngine>().OpenSession(Users.LocalAdmin))
            {
                var users = session.GetCollection<User>();
                var found = users.Find(which);
                names?.Invoke(found.Select(x => x.Value.Name).ToArray());
                foreach (var user in found)
                {
                    change(user.Value);
                    users.Update(user.Id, user.Value);
                }
                session.ApplyChanges();
            }
        }

        [Fact]
        public void PasswordRecoveryMailsALinkThatResetsThePassword()
        {
            using (var sink = new SmtpSink())
            {
                // Points the controller's SMTP settings at the local SmtpSink so that the recovery
                // mail is captured.
                _controller.Container.Get<IConfiguration>().Set(ConfigurationSection.Smtp, new Dictionary<string, string>
                {
                    { SmtpService.Settings.Host, "127.0.0.1" },
                    { SmtpService.Settings.Port, sink.Port.ToString() },
                    { SmtpService.Settings.From, "server@example.test" }
                });
                var client = new SiteClient();
                var login = client.Get("/admin/login.aspx");
                // The recovery form is reached by posting back the link button's target, with no
                // fields.
                var recovery = client.Post("/admin/login.aspx", login, new Dictionary<string, string>(), login.PostBackTarget("_passwordRecoveryLink"));
                Assert.NotNull(recovery.Name("EMail"));

                var sent = client.Post("/admin/login.aspx", recovery, new Dictionary<string, string>
                {
                    { "UserName", SiteHost.User },
                    { "EMail", SiteHost.User + "@example.test" },
                    { "_submitButton", "Send" }
                });
                Assert.Contains("has been sent", sent.Body);

                var mail = sink.WaitForMessage(TimeSpan.FromSeconds(30));
                Assert.Equal(new[] { SiteHost.User + "@example.test" }, sink.Recipients);
                // The mail body is quoted-printable. Removing the soft line breaks "=\r\n" and
                // turning "=3D" back into "=" restores the href before the path is cut out.
                var text = mail.Replace("=\r\n", string.Empty).Replace("=3D", "=");
                var link = Regex.Match(text, "href=\"[^\"]*(/admin/resetpassword\\.aspx\\?[^\"]+)\"").Groups[1].Value;
                Assert.NotEmpty(link);

                // The link is site-relative, so it goes through the same client and cookies.
                var reset = client.Get(link);
                Assert.NotNull(reset.Name("_password"));
                var done = client.Post(link, reset, new Dictionary<string, string>
                {
                    { "_email", SiteHost.User + "@example.test" },
                    { "_password", "new-pw" },
                    { "_confirmPassword", "new-pw" },
                    { "_submit", "Change password" }
                });
                Assert.Contains("Your password has been changed", done.Body);
                // Getting a token from the controller with the new password shows that the change
                // reached the store and not just the page.
                Assert.NotNull(ControllerFixture.Call(x => x.CreateToken(SiteHost.User, "new-pw", string.Empty)));

                // The link works once.
                Assert.Contains("no longer valid", client.Get(link).Body);
            }
        }

        [Fact]
        public void FailingRequestsShowTheErrorPageAndTheKeepAliveAnswers()
        {
            var client = new SiteClient();
            // A script resource that does not exist must give a 404 rendered through the site's
            // error page.
            var missing = client.Get("/admin/GetResource.axd?script=QuaveRen.Server.Management.Resources.Scripts.Missing.js");
            Assert.Equal(404, missing.Status);
            Assert.Contains("Page not found", missing.Body);
            Assert.Contains("class=\"sw-error\"", missing.Body);

            Assert.Equal(302, SignIn(client, SiteHost.Admin, SiteHost.AdminPassword).Status);
            var dashboard = client.Get("/admin/dashboard.aspx");
            // The Pinger's uniqueId in the dashboard script is the callback id that the keep-alive
            // posts to.
            var pinger = Regex.Match(dashboard.Body, "new SideWinder.Pinger\\(\\{\\s*clientId:\\s*'[^']*',\\s*uniqueId:\\s*'([^']+)'").Groups[1].Value;
            Assert.NotEmpty(pinger);
            // __CALLBACKID and __CALLBACKPARAM are posted under their own names, since no page
            // field ends with them. The answer echoes the command with Status 0.
            var answer = client.Post("/admin/dashboard.aspx", dashboard, new Dictionary<string, string>
            {
                { "__CALLBACKID", pinger },
                { "__CALLBACKPARAM", "{\"CommandName\":\"Ping\",\"CommandArgs\":[]}" }
            });
            Assert.Equal(200, answer.Status);
            Assert.Contains("\"CommandName\":\"Ping\"", answer.Body);
            Assert.Contains("\"Status\":0", answer.Body);
        }

        [Fact]
        public void AdminPathsWithoutExtensionGetTheSinglePageEntry()
        {
            var client = new SiteClient();
            var entry = client.Get("/admin/users");
            Assert.Equal(200, entry.Status);
            // The {{baseHref}} placeholder in the entry page must be replaced by /admin/, and
            // every extensionless path returns the same body.
            Assert.Contains("<base href=\"/admin/\" />", entry.Body);
            Assert.DoesNotContain("{{baseHref}}", entry.Body);
            Assert.Equal(entry.Body, client.Get("/admin/login").Body);

            var file = client.Get("/admin/admin.css");
            Assert.Equal(200, file.Status);
            // A file with an extension is served as it is, without the injected base tag.
            Assert.DoesNotContain("<base", file.Body);
        }

        [Fact]
        public void AdminPagesNeedTheTokenOfAnAdministrator()
        {
            // Each call uses a new client, so access depends only on the planted
            // AuthCookies.AdminPortal cookie, if any.
            Func<string, int> dashboardWith = token =>
            {
                var client = new SiteClient();
                if (token != null)
                    client.Cookies.Add(new Uri(SiteHost.BaseUrl), new System.Net.Cookie(AuthCookies.AdminPortal, token));
                return client.Get("/admin/dashboard.aspx").Status;
            };

            Assert.Equal(302, dashboardWith(null));
            Assert.Equal(302, dashboardWith("not-a-token"));
            // A valid token for a non-administrator still redirects. The ?? fallback keeps a
            // non-null cookie value if CreateToken returns null.
            Assert.Equal(302, dashboardWith(ControllerFixture.Call(x => x.CreateToken(SiteHost.User, SiteHost.UserPassword, string.Empty)) ?? "user-token"));
            Assert.Equal(200, dashboardWith(ControllerFixture.Call(x => x.CreateToken(SiteHost.Admin, SiteHost.AdminPassword, string.Empty))));
        }
    }
}
