using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Xml.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using System.Globalization;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Remoting.Storage;
using Microsoft.Owin;
using TeslaDb;
using TeslaDb.Client;
using TeslaDb.Common;
using Owin;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Security;
using TeslaDb.Server;
using Owin.Routing;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Validation;
using Encoding = System.Text.Encoding;
using File = System.IO.File;
using Path = System.IO.Path;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

// ReSharper disable once CheckNamespace
namespace QuaveRen.Server.Storage.Rest
{
    internal static partial class RestImpl
    {
        private const string KeyServices = "app.services";
        private const string ThemeNamespace = "http://www.datadynamics.com/sidewinder/theme";

        public static IAppBuilder RegisterAppExtensions(this IAppBuilder app, IServiceProvider serviceProvider)
        {
            if (app == null)
            {
                throw new ArgumentNullException("app");
            }

            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            return app.UseServices(serviceProvider)
                .UseAuth(serviceProvider)
                .UseTagsApi()
                .UseThemesApi()
                .UseUploadApi()
                .UseReportCachingApi()
                .UseReportSchedulesApi()
                .UseReportParametersApi()
                .UseUsersApi()
                .UseLicensingApi()
                .UseBugSubmissionApi()
                .UseServerInfoApi()
                .UseReportsApi()
                .UseDisableEveryoneRole();
        }

        /// <summary>
        /// Account middleware and the accounts/check endpoint.
        /// </summary>
        private static IAppBuilder UseAuth(this IAppBuilder app, IServiceProvider serviceProvider)
        {
#if false // other version: its token operations and access rules are missing; the account handlers of RestImpl.AccountAndLicenseHandlers.cs are registered
            AccountMiddleware.UseAccountsApi(app, async (ctx, account) =>
            {
                using (var controller = ctx.GetService<IControllerService>())
                {
                    var result = await controller.ExecuteOperationAsync<IAuthorizationTokenQuery, IAuthorizationTokenQueryResult>(
                        new AuthorizationTokenQuery(), AuthenticationInfo.ByConnectedAccount(account.Name, serviceProvider.RequestId));

                    return result.Token;
                }
            }, (context, s) => {});

            app.Route("accounts/check").Get(ctx => ctx.RequireAccess(-1, RuleType.ManageTokens));

            return app;
#else
            AccountMiddleware.UseAccountsApi(app, Login(serviceProvider), Logoff(serviceProvider));

            app.Route("accounts/check").Get(ValidateToken(serviceProvider));

            return app;
#endif
        }

        private static IAppBuilder UseBugSubmissionApi(this IAppBuilder app)
        {
#if false // other version: its bug report and captcha messaging types are missing; the handler of RestImpl.AccountAndLicenseHandlers.cs is registered
            if (app == null)
            {
                throw new ArgumentNullException("app");
            }

            app.Route().Post(
                "feedback",
                async ctx =>
                {
                    var report = new BugReport
                    {
                        Description = ctx.GetXmlFormValue("description"),
                        StepsToReproduce = ctx.GetXmlFormValue("steps_to_reproduce"),
                        Version = new VersionInfo
                        {
                            Product = ctx.GetXmlFormValue("product_name"),
                            Version = ctx.GetXmlFormValue("product_version"),
                            Build = ctx.GetXmlFormValue("product_build"),
                            ServerVersion = ctx.GetXmlFormValue("server_version"),
                            ServerBuild = ctx.GetXmlFormValue("server_build")
                        },
                        User = new UserInfo
                        {
                            FirstName = ctx.GetXmlFormValue("first_name"),
                            LastName = ctx.GetXmlFormValue("last_name"),
                            Email = ctx.GetXmlFormValue("email")
                        },
                        Attachments = ctx.Request.GetBasicFile().ToAttachments().ToArray()
                    };

                    ctx.VerifyName(report.User.FirstName);
                    ctx.VerifyName(report.User.LastName);

                    using (var client = new MisuseMessagingClient())
                    {
                        var verificationSessionId = (await client.GetSessionIdAsync(MisuseMessagingClient.VerificationUrl)).Response;

                        var code = ctx.GetXmlFormValue("captcha_code");

                        var errors = (await client.VerifyCodeAsync(
                            verificationSessionId,
                            code ?? String.Empty,
                            report.User.LastName,
                            report.User.Email,
                            report.Network.ComputerName,
                            report.Network.Ips.Join(),
                            ctx.Request.RemoteIpAddress)).Response;

                        if (errors.Any())
                        {
                            ctx.RaiseInvalidValuesProblem("captcha_code", "invalid_code", "Invalid code.", 400,
                                new Dictionary<string, object>
                                {
                                    {
                                        "errors",
                                        errors
                                    }
                                });
                        }

                        errors = (await client.AddFeedbackAsync(
                            verificationSessionId,
                            report.User.LastName,
                            report.User.Email,
                            report.Network.ComputerName,
                            report.Network.Ips.Join(),
                            ctx.Request.RemoteIpAddress,
                            ctx.Request.Headers.TryGetValue("User-Agent"),
                            report.Version.Version,
                            report.Description,
                            report.StepsToReproduce,
                            report.ExportToXml(),
                            report.Attachments)).Response;

                        if (errors.Any())
                        {
                            ctx.RaiseInvalidValuesProblem("captcha_code", "invalid_code", "Unable to process the request.", 400,
                                new Dictionary<string, object>
                                {
                                    {
                                        "errors",
                                        errors
                                    }
                                });
                        }
                    }
                });
            return app;
#else
            if (app == null)
            {
                throw new ArgumentNullException("app");
            }

            app.Route().Post("feedback", FeedbackInquiry);
            return app;
#endif
        }

        /// <summary>
        /// Implements the licensing API:
        /// licenses
        /// licenses/{id}
        /// licenses/{id}/activationKey
        /// licenses/{id}/status
        /// licenses/{id}/activate
        /// licenses/{id}/deactivate
        /// </summary>
        private static IAppBuilder UseLicensingApi(this IAppBuilder app)
        {
#if false // other version: its licence-pack documents and licence client are missing; the handlers of RestImpl.AccountAndLicenseHandlers.cs (controller ILicenseManager) are registered
            app.Route("licenses")
                .Get(ctx =>
                {
                    using (var session = ctx.GetService<IDocumentSession>())
                    {
                        var collection = session.GetCollection<PackLicense>();

                        var lics = collection.All();

                        var jsonLicenses = new JObject();

                        foreach (var envelope in lics)
                        {
                            // translate from IDocumentEnvelope<PackLicense> to JSON
                            jsonLicenses[envelope.Id.Id] = ConvertToJson(envelope);
                        }

                        ctx.Response.StatusCode = 200;

                        return ctx.Response.WriteJsonAsync(jsonLicenses);
                    }
                })
                .Post(ctx =>
                {
                    using (var session = ctx.GetService<IDocumentSession>())
                    {
                        // read JSON
                        String body;
                        using (var stream = new System.IO.StreamReader(ctx.Request.Body))
                        {
                            body = stream.ReadToEnd();
                        }

                        JObject json = JObject.Parse(body);

                        // create license document : IDocumentEnvelope<PackLicense>
                        var envelope = ConvertToLicense(json);

                        // store it
                        var collection = session.GetCollection<PackLicense>();

                        var result = collection.Create(envelope.Id, envelope.Document);

                        ctx.Response.StatusCode = 200;

                        return ctx.Response.WriteJsonMetadataAsync(new IDocumentEnvelope[] { result });

                    }
                });

            app.Route("licenses/{id}")
                .Get(ctx =>
                {
                    using (var session = ctx.GetService<IDocumentSession>())
                    {
                        var id = ctx.GetRouteValue("id");

                        var collection = session.GetCollection<PackLicense>();
                        var envelope = collection.Get(id);

                        // convert license instance to JSON
                        var json = ConvertToJson(envelope);

                        ctx.Response.StatusCode = 200;

                        return ctx.Response.WriteJsonAsync(json);
                    }
                })
                .Delete(ctx =>
                {
                    using (var session = ctx.GetService<IDocumentSession>())
                    {
                        var id = ctx.GetRouteValue("id");

                        var collection = session.GetCollection<PackLicense>();
                        collection.Remove(id);

                        ctx.Response.StatusCode = 200;

                        return Task.FromResult(0);
                    }
                });

            app.Route("licenses/{id}/activationKey")
                .Get(ctx =>
                {
                    using (var session = ctx.GetService<IDocumentSession>())
                    {
                        var id = ctx.GetRouteValue("id");
                        var collection = session.GetCollection<PackLicense>();
                        var lic = collection.Get(id);
                        ctx.Response.StatusCode = 200;
                        return ctx.Response.WriteJsonAsync(new
                        {
                            activationKey = lic.Document.ActivationKey
                        });
                    }
                });

            app.Route("licenses/{id}/status")
                .Get(ctx =>
                {
                    using (var odc = ctx.GetOdc())
                    {
                        var id = ctx.GetRouteValue("id");
                        var packSts = odc.GetLicenseState(id);
                        var json = ConvertToJson(packSts);
                        ctx.Response.StatusCode = 200;
                        return ctx.Response.WriteJsonAsync(json);
                    }
                });

            Func<IOwinContext, Task> activateHandler = ctx =>
            {
                using (var odc = ctx.GetOdc())
                using (var session = ctx.GetService<IDocumentSession>())
                {
                    var id = ctx.GetRouteValue("id");

                    var shortCode = ctx.Request.Query["shortCode"];

                    LicenseStatus state;
                    if (shortCode != null)
                    {
                        state = odc.Query(new ActivateQuery {Id = id, LicenseAttributes = {[LicenseAttributes.ShortCode] = shortCode}});
                    }
                    else
                    {
                        state = odc.Consume(id);
                    }

                    state = odc.GetLicenseState(id);

                    // convert PackLicenseStatus to LicenseStatus
                    var status = ConvertToStatus(state, odc);

                    ctx.Response.StatusCode = 200;
                    return ctx.Response.WriteJsonAsync(status);
                }
            };
            app.Route("licenses/{id}/activate")
                .Get(activateHandler)
                .Post(activateHandler);

            Func<IOwinContext, Task> deactivateHandler = ctx =>
            {
                using (var odc = ctx.GetOdc())
                using (var session = ctx.GetService<IDocumentSession>())
                {
                    var id = ctx.GetRouteValue("id");

                    odc.ConsumeRelease(id);

                    var state = odc.GetLicenseState(id);

                    var status = ConvertToStatus(state, odc);

                    ctx.Response.StatusCode = 200;

                    return ctx.Response.WriteJsonAsync(status);
                }
            };
            app.Route("licenses/{id}/deactivate")
                .Get(deactivateHandler)
                .Post(deactivateHandler);
            return app;
#else
            app.Route("licenses")
                .Get(GetLicenses)
                .Post(AddLicense);
            app.Route("licenses/{id}")
                .Get(GetLicenseInfo)
                .Delete(DeleteLicense);
            app.Route("licenses/{id}/activationKey")
                .Get(GetActivationKey);
            app.Route("licenses/{id}/status")
                .Get(GetLicenseStatus);
            app.Route("licenses/{id}/activate")
                .Get(ActivateLicense)
                .Post(ActivateLicense);
            app.Route("licenses/{id}/deactivate")
                .Get(DeactivateLicense)
                .Post(DeactivateLicense);
            return app;
#endif
        }

        private static IAppBuilder UseReportCachingApi(this IAppBuilder app)
        {
#if false // other version: its cache-mode policy and operation types are missing; the handlers of RestImpl.CachingAndParameterHandlers.cs are registered
            if (app == null)
            {
                throw new ArgumentNullException("app");
            }

            app.Route("docs/reports/{id}/caching")
                .Get(ctx =>
                {
                    var pol = ctx.GetCachePolicy(ctx.GetRouteValue("id")).IfNotNull(x => x as CachePolicy);

                    if (pol == null)
                    {
                        throw new ArsException("PolicyNotFound", "Policy not found");
                    }

                    return WritePolicy(ctx, pol);
                })
                .Update(
                    async ctx =>
                    {
                        var pol = ctx.GetCachePolicy(ctx.GetRouteValue("id")).IfNotNull(x => x as CachePolicy);
                        dynamic obj = await ctx.Request.ReadJsonObjectAsync();

                        if (pol == null && (string) obj.mode != "none")
                        {
                            pol = new CachePolicy
                            {
                                TargetId = ctx.GetRouteValue("id"),
                                Mode = CacheMode.None,
                                Scope = CacheScope.System,
                                Expiration = new ExpirationMode()
                            };
                            ctx.RequireTokenPresence(RuleType.ManageCacheSettings, new AuthorizationTarget() {TargetId = ctx.GetRouteValue("id"), TargetType = TargetType.StoreElement});
                        }

                        if (pol != null)
                        {
                            ctx.RequireTokenPresence(RuleType.ManageCacheSettings, new AuthorizationTarget() {TargetId = pol.Id, TargetType = TargetType.Policy});
                            if ((string) obj.mode == "none")
                            {
                                await ctx.GetService<IControllerService>().ExecuteOperationAsync<IResetPolicyCommand, object>(new ResetPolicyCommand {PolicyId = pol.Id});
                                return;
                            }

                            pol.Mode = (string) obj.mode == "interactiveServer" ? CacheMode.Interactive : CacheMode.Shared;

                            var scope = (string) obj["scope"];
                            if (scope == "system")
                            {
                                pol.Scope = CacheScope.System;
                            }
                            else if (scope == "perUser")
                            {
                                pol.Scope = CacheScope.User;
                            }

                            var expiration = (string) obj.expiration;
                            var duration = (int?) obj.duration;
                            var unit = (string) obj.unit;
                            if (expiration == "never")
                            {
                                pol.Expiration = new ExpirationMode
                                {
                                    Policy = CacheExpirationPolicy.Never
                                };
                            }
                            else if (expiration == "absolute" && (duration.GetValueOrDefault() == 0 || unit == "expireAtMidnight"))
                            {
                                pol.Expiration = new ExpirationMode
                                {
                                    Policy = CacheExpirationPolicy.AbsoluteMidnight
                                };
                            }
                            else if (duration.GetValueOrDefault() != 0)
                            {
                                var expirationPolicy = expiration == "absolute" ? CacheExpirationPolicy.Absolute : CacheExpirationPolicy.Sliding;
                                pol.Expiration = new ExpirationMode
                                {
                                    Policy = expirationPolicy,
                                    Time = ParseExpiration(duration.Value + unit)
                                };
                            }

                            await
                                ctx.RequireTokenPresence(RuleType.ManageCacheSettings, new AuthorizationTarget {TargetId = pol.Id, TargetType = TargetType.Policy})
                                    .GetService<IControllerService>()
                                    .ExecuteOperationAsync<IUpdatePolicyCommand, object>(new UpdatePolicyCommand
                                    {
                                        Policy = pol,
                                        ApplyChanges = false
                                    });
                            await WritePolicy(ctx, pol);
                            return;
                        }
                        throw new ArsException("PolicyNotFound", "Policy not found");
                    });
            return app;
#else
            app.Route("docs/reports/{id}/caching")
                .Get(WriteCachePolicy)
                .Update(UpdateCachePolicy);
            return app;
#endif
        }

        private static QuaveRen.Server.Remoting.Controller.Policy GetCachePolicy(this IOwinContext ctx, string id)
        {
            var token = ctx.GetAuthToken();

            return ctx.GetService<IControllerService>()
                .IfNotNull(c => c.SelectPolicies(token, new TargetPolicyQuery {TargetId = id}) as PolicyCollectionQueryResult)
                .IfNotNull(x => x.Collection)
                .IfNotNull(x => x.FirstOrDefault(t => t.PolicyType == PolicyType.Caching));
        }

        #if false // other copy of WritePolicy: the caching routes register RestImpl.CachingAndParameterHandlers.cs's handlers, which call the one there
        private static async Task WritePolicy(IOwinContext ctx, CachePolicy pol)
        {
            var expires = pol.Expiration.Policy == CacheExpirationPolicy.Never ? "never" : pol.Expiration.Policy == CacheExpirationPolicy.AbsoluteMidnight ? "expireAtMidnight" : Math.Ceiling(pol.Expiration.Time.TotalSeconds).ToString();
            await
                ctx.Response.WriteJsonAsync(
                    new {pol.Mode, pol.Scope, expires});
        }
        #endif

        private static TimeSpan ParseExpiration(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return DefaultExpiration;
            }

            int ms;
            if (Int32.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out ms))
            {
                return TimeSpan.FromMilliseconds(ms);
            }

            var unit = s.Substring(s.Length - 1, 1);

            int value;
            if (Int32.TryParse(s.Substring(0, s.Length - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                switch (unit.ToLowerInvariant())
                {
                    case "m":
                        return TimeSpan.FromMinutes(value);
                    case "h":
                        return TimeSpan.FromHours(value);
                    case "d":
                        return TimeSpan.FromDays(value);
                }

                return DefaultExpiration;
            }

            TimeSpan timeSpan;
            if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out timeSpan))
            {
                return timeSpan;
            }

            return DefaultExpiration;
        }

        private static IAppBuilder UseReportParametersApi(this IAppBuilder app)
        {
#if false // other version: its helpers (report cache state, parameter XML) are missing; the handlers of RestImpl.CachingAndParameterHandlers.cs are registered
            app.Route("docs/reports/{id}/parameters")
                .Get(ctx =>
                {
                    var report = GetCurrentReport(ctx).Document;

                    ctx.Response.ContentType = MediaTypeNames.Xml;

                    return ctx.Response.WriteAsync(report.GetReportParameters().ToLookup(x => x.PropertyName).Select(g => new ReportParameterInfo
                    {
                        Name = g.Key,
                        ValueProvider =  queryParams => !String.IsNullOrEmpty(queryParams[g.Key]) ? queryParams[g.Key] : g.Select(x => x.Value).FirstOrDefault(x => x.Value != null).IfNotNull(x => x.Value)
                    }).ToXml());
                })
                .Post(ctx =>
                {
                    var report = GetCurrentReport(ctx);

                    var doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(ctx.Request.Body);

                    var parameters =
                        doc.DocumentElement.EnsureBy(e => e.Name == "report-parameters").EnsureBy(e => !String.IsNullOrEmpty(e.NamespaceURI) && e.NamespaceURI == report.Document.Namespace).ChildNodes.Cast<XmlNode>().ToArray();

                    if (report.Document.AutoRefreshInterval.HasValue)
                    {
                        var key = report.Document.CacheStateKey.Split(new[] {':'});

                        if (!report.Document.CacheReportHistory && parameters.Length == 0)
                        {
                            ctx.Response.Cookies.Append(
                                string.Format(CacheState.ParametersKeyFormat,
                                    key.Length == 2 ? (object) key[0] : report.Id, key[key.Length - 1]),
                                report.Document.CacheParameters.IfNotNull(x => x.ToString()) ?? String.Empty, new CookieOptions
                                {
                                    Expires = DateTime.Now.AddDays(-1)
                                });
                        }
                        else
                        {
                            ctx.Response.Cookies.Append(
                                string.Format(CacheState.ParametersKeyFormat,
                                    key.Length == 2 ? (object) key[0] : report.Id,
                                    key[key.Length - 1]),
                                    parameters.Where(p => p.Attributes["name"] != null).Select(p => p.Attributes["name"].Value + ":" + p.InnerText).Join("&"));
                        }
                    }

                    report.Document.CacheParameters = parameters.Any() ? parameters.AsXmlElement() : null;

                    return ctx.Response.WithoutCacheHeaders().WriteJsonMetadataAsync(report);
                });
            return app;
#else
            app.Route("docs/reports/{id}/parameters")
                .Get(RefreshParameters)
                .Post(UpdateParameters);
            return app;
#endif
        }

        private static IDocumentEnvelope<Report> GetCurrentReport(IOwinContext ctx)
        {
            var reportId = ctx.GetRouteValue("id");
            return ctx.OpenDocumentSession<IDocumentEnvelope<Report>>(session => 
            {
                var report = session.GetCollection<Report>().Get(reportId);
                if (report == null)
                {
                    throw new ArsException("ReportNotFound", "Report not found");
                }

                return report;
            });
        }
    }
}
