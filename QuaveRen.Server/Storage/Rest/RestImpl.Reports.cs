using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Remoting.Runner;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Security;
using QuaveRen.Server.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Owin;
using Owin.Routing;
using System;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using QuaveRen.Server.Storage.Resources;
using QuaveRen.Server.Validation;
using Microsoft.Owin;
using TeslaDb.Common;
using TeslaDb.Server;
using ReportParameter = QuaveRen.Server.Documents.ReportParameter;
using Job = QuaveRen.Server.Remoting.Controller.Job;
using PolicyHistoryEntry = QuaveRen.Server.Remoting.Controller.PolicyHistoryEntry;
using PolicyHistoryQuery = QuaveRen.Server.Remoting.Controller.PolicyHistoryQuery;
using PolicyInstanceQuery = QuaveRen.Server.Remoting.Controller.PolicyInstanceQuery;
using PolicyComparsionQuery = QuaveRen.Server.Remoting.Controller.PolicyComparsionQuery;
using EMailDistribution = QuaveRen.Server.Scheduling.EMailDistribution;

namespace QuaveRen.Server.Storage.Rest
{
    internal static partial class RestImpl
    {
        #if false // older copy of ResolveParameters: RestImpl.CachingAndParameterHandlers.cs holds the one built
        private static async Task<ReportParameterInfo[]> ResolveParameters(IOwinContext ctx, TeslaDb.Common.IDocumentEnvelope<QuaveRen.Server.Documents.Report> report, ReportParameter[] parameters)
        {
            var runner = ctx.Get<IRunnerStrategy>("al:runner.strategy");
            var controller = ctx.Get<IControllerService>("al:controller.service");
            var hostUri = ctx.Request.Uri.GetLeftPart(UriPartial.Authority);
            var virtualPath = ctx.Request.PathBase;
            var uriBuilder = new UriBuilder(hostUri + virtualPath);
            var predicate = GetUrlTemplate(uriBuilder, "reports/{id}", null);

            parameters = parameters ?? new ReportParameter[0];

            String documentId = report.Id.ToString();

            var taskResult = await runner.Execute(new RenderReportTask
            {
                IsRenderingResources = true,
                ReportId = documentId,
                ReportType = GetReportEngineType(ctx, report.Id),
                UrlTemplate = GenerateTemplate(predicate),
                Parameters = new System.Collections.ObjectModel.Collection<ReportParameter>(parameters)
            });

            String cacheKey = (String)taskResult.Result;
            Stream cacheStream = GetItemFromCache(controller, cacheKey);

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(cacheStream);

            return ParseParameters(xmlDocument.DocumentElement);
        }
        #endif

        private static ReportParameterInfo[] ParseParameters(XmlElement xmlElement)
        {
            return xmlElement.ChildNodes.OfType<XmlElement>().Select(xmlParam =>
            {
                var availableValues = xmlParam["ValidValues"] == null ? null : xmlParam["ValidValues"]
                                    .ChildNodes.OfType<XmlElement>().Select(n => new
                                    {
                                        Value = n.InnerText,
                                        Label = n.Attributes["Label"] != null ? n.Attributes["Label"].Value : n.InnerText
                                    }).ToArray();
                var values = xmlParam["Values"] == null ? null : xmlParam["Values"].ChildNodes.OfType<XmlElement>().Select(n => n.InnerText).ToArray();
                return new ReportParameterInfo
                {
                    Name = xmlParam.Attributes["Name"].Value,
                    MultiValue = xmlParam.HasAttribute("MultiValue") && bool.Parse(xmlParam.Attributes["MultiValue"].Value),
                    MultiLine = xmlParam.HasAttribute("Multiline") && bool.Parse(xmlParam.Attributes["Multiline"].Value),
                    DefinesValidValues = xmlParam.HasAttribute("DefinesValidValues") && bool.Parse(xmlParam.Attributes["DefinesValidValues"].Value),
                    DataType = xmlParam.Attributes["DataType"].Value,
                    DateOnly = xmlParam.HasAttribute("DateDomain") && xmlParam.Attributes["DateDomain"].Value != "DateTime",
                    Prompt = xmlParam.Attributes["Prompt"].Value,
                    Nullable = xmlParam.HasAttribute("Nullable") && bool.Parse(xmlParam.Attributes["Nullable"].Value),
                    SelectAllEnabled = xmlParam.HasAttribute("SelectAllEnabled") && bool.Parse(xmlParam.Attributes["SelectAllEnabled"].Value),
                    AvailableValues = availableValues,
                    State = xmlParam.Attributes["State"].Value,
                    Values = values
                };
            }).ToArray();
        }

        private static Stream GetItemFromCache(IControllerService controller, string key)
        {
            var cachedItem = controller.LookupCache(key);
            if (!String.IsNullOrEmpty(cachedItem.NonExistentKey))
            {
                throw new Exception("Failed to get the report parameters. The specified key is not found in the cache.");
            }
            using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(cachedItem.MetaData)))
            using (var xmlReader = XmlReader.Create(memoryStream))
            {
                var metadata = MetadataSet.ReadFrom(xmlReader);
                var importer = new WsdlImporter(metadata);
                var endpoint = importer.ImportAllEndpoints().First();
                BindingExtension.ExtendReadLimits(endpoint.Binding);
                var channelFactory = new ChannelFactory<IRunnerServiceChannel>(endpoint.Binding, endpoint.Address);
                var channel = channelFactory.CreateChannel();
                try
                {
                    var cacheValue = channel.Get(new CacheKey { Value = key });
                    var result = new MemoryStream();
                    using (var source = cacheValue.Value)
                    {
                        source.CopyTo(result);
                    }
                    result.Position = 0;
                    return result;
                }
                finally
                {
                    channel.Abort();
                    channelFactory.Abort();
                }
            }
        }

        private static string GetParamFromUrl(string url, string paramName)
        {
            paramName += "=";

            var indexOf = url.IndexOf(paramName);

            if (indexOf < 0)
                throw new Exception("Invalid url");

            var startIndex = indexOf + paramName.Length;

            var query = url.Substring(startIndex, url.Length - startIndex);

            var endParamIndex = query.IndexOf("&");

            if (endParamIndex > 0)
            {
                query = query.Substring(0, endParamIndex);
            }

            return query;
        }

        #if false // older copy of PollRequest: RestImpl.CachingAndParameterHandlers.cs holds the one built
        private static async Task<RequestInfo> PollRequest(IControllerService controller, Guid requestId)
        {
            RequestInfo requestInfo = null;
            var delay = 0;
            while (requestInfo == null)
            {
                var pending = await GetRequestInfo(controller, requestId);
                if (pending != null)
                {
                    requestInfo = pending;
                }
                else
                {
                    await System.Threading.Tasks.Task.Delay(Math.Min(1000, 100 + delay));
                    delay++;
                }
            }
            return requestInfo;
        }
        #endif

        #if false // used only by the older PollRequest below it
        private static async Task<RequestInfo> GetRequestInfo(IControllerService controller, Guid requestId)
        {
            var requestQueryResult = await controller.SelectPolicies_D_A(null, new RequestQuery
            {
                Id = requestId
            });

            var requestQueryResultValue = requestQueryResult as RequestQueryResult;
            if (requestQueryResultValue != null)
            {
                if (requestQueryResultValue.Instance != null && requestQueryResultValue.Instance.Expiration > DateTime.UtcNow)
                {
                    return requestQueryResultValue.Instance;
                }
                return null;
            }
            throw new RestException(400);
        }
        #endif

        public static IAppBuilder UseReportsApi(this IAppBuilder app)
        {
#if false // other version: its shared cache data and reference reports are missing; the handler of RestImpl.ReportAndScheduleHandlers.cs is registered
            app.Route("docs/reports")
                .Delete(async ctx =>
                {
                    var isCacheCleanup = bool.TrueString.Equals(ctx.Request.Query["cache"], StringComparison.OrdinalIgnoreCase);
                    var isIdCacheCleanup = bool.TrueString.Equals(ctx.Request.Query["idcache"], StringComparison.OrdinalIgnoreCase);
                    if (isCacheCleanup || isIdCacheCleanup)
                    {
                        if (ctx.GetCurrentUser().IsInRole(ReservedRoles.Administrator))
                        {
                            if (isCacheCleanup ||isIdCacheCleanup)
                            {
                                var sharedData = ctx.GetSharedData();
                                if (isCacheCleanup)
                                {
                                    sharedData.ClearCache();
                                }
                                if (isIdCacheCleanup)
                                {
                                    sharedData.ClearIdCache(true);
                                }
                                return;
                            }
                        }
                        throw new RestException(404);
                    }

                    ctx.OpenDocumentSession(session =>
                    {
                        var query = ctx.GetQueryParams();
                        var selector = query.Selector == null ? null : JObject.Parse(query.Selector);

                        var n = 0;
                        if (selector == null || selector.Count == 0)
                        {
                            //Delete all reference reports
                            session.Completely(r => r.GetCollection<ReferenceReport>().Delete(session.EnumerateAll<ReferenceReport>()));
                            //Delete all reports
                            n = session.GetCollection<QuaveRen.Server.Documents.Report>().TotalCount;
                            session.Completely(r => r.GetCollection<QuaveRen.Server.Documents.Report>().Delete(session.EnumerateAll<QuaveRen.Server.Documents.Report>()));
                        }
                        else
                        {
                            n = DeleteReports(session, selector);    
                        }
                        ctx.LogMessage(String.Format(SR.ReportsDeleted, n), Module.Storage.Rest, System.Diagnostics.TraceLevel.Info);
                    });
                })
            ;

            return app;
#else
            app.Route("docs/reports")
                .Delete(DeleteReportWithMasters);

            return app;
#endif
        }

        #if false // older copy of DeleteReports: RestImpl.ReportAndScheduleHandlers.cs holds the one built
        private static int DeleteReports(TeslaDb.Common.IDocumentSession session, JObject selector)
        {
            var collection = session.GetCollection<QuaveRen.Server.Documents.Report>();
            var reports = collection.Find(selector);

            var masters = reports.ToDictionary(d => d.Id, d => collection.FindChildrenCompletely(d).ToArray());

            var slaves = reports.Where(r => r.Value.ReportDocumentId != null || r.Value.IsPrepared || r.Value.IsSnapshot);
            var visited = new System.Collections.Generic.HashSet<TeslaDb.Common.DocumentId>();

            Action<IDocumentEnvelope<QuaveRen.Server.Documents.Report>> visit = null;

            visit = d =>
            {
                if (!visited.Add(d.Id))
                    return;

                foreach (var master in masters.Values)
                {
                    var contain = false;
                    foreach (var item in master)
                    {
                        if (item.Id == d.Id)
                        {
                            contain = true;
                            break;
                        }
                    }
                    if (contain)
                        foreach (var item in master.Where(item => item.Id != d.Id))
                            visit(item);
                }
                collection.Delete(d);
            };

            foreach (var slave in slaves)
                visit(slave);

            return visited.Count;
        }
        #endif

        public static IAppBuilder UseReportSchedulesApi(this IAppBuilder app)
        {
#if false // other version: its recurrence, distribution and policy-batch types are missing; the handlers of RestImpl.ReportAndScheduleHandlers.cs and RestImpl.AboutScheduleAndTagHandlers.cs are registered
            app.Route("docs/reports/{id}/schedules")
                .Get(async ctx =>
                {
                    var id = ctx.Parameters["id"];
                    var policies = ctx.GetSchedules(id).ToArray();
                    await ctx.SendAsync(new
                    {
                        _links = new { self = new { href = ctx.Request.Uri.ToString() } },
                        records = policies.Select(p => new
                        {
                            p.Id,
                            p.Owner,
                            p.CreatedDate,
                            p.CreatedBy,
                            LastEditDate = p.ModifiedDate,
                            LastEditedBy = p.ModifiedBy,
                            p.Distribution.DisplayName,
                            p.Schedule.Enabled,
                            p.Schedule.ExecutionState,
                            p.Schedule.ExecutionStateDate,
                            p.Schedule.NextUtcClosingTime,
                            p.Schedule.LastUtcExecutionTime,
                            EndDate = p.Schedule.RecurrenceSet.Recurrences.LastOrDefault()?.EndDate,
                            p.Schedule.Description,
                            p.Name
                        }).ToArray()
                    });
                });

            app.Route("docs/reports/{id}/schedules/history")
                .Get(async ctx =>
                {
                    var id = ctx.Parameters["id"];
                    var history = ctx.GetScheduleHistory(id);
                    await ctx.SendAsync(new
                    {
                        _links = new { self = new { href = ctx.Request.Uri.ToString() } },
                        records = history.Select(e => new
                        {
                            e.DisplayName,
                            e.EntryId,
                            e.ExecutionTime,
                            e.Status
                        })
                    });
                });

            app.Route("docs/reports/{id}/schedules/create/{templateId}")
                .Get(CreateSchedule)
                .Post(CreateSchedule);

            app.Route("docs/sharedpolicytemplates/{id}/schedule")
                .Get(async ctx =>
                {
                    var id = ctx.Parameters["id"];
                    var controller = ctx.GetController();
                    var token = ctx.GetAuthToken();
                    var tresult = await controller.SelectPolicies_D_A(token, new PolicyInstanceQuery
                    {
                        Id = Guid.Parse(id)
                    });
                    var result = tresult as PolicyInstanceQueryResult;
                    if (result != null)
                    {
                        var instance = result.Instance;
                        await ctx.SendAsync(new
                        {
                            _links = new { self = new { href = ctx.Request.Uri.ToString() } },
                            Id = id,
                            instance.Owner,
                            instance.CreatedDate,
                            instance.CreatedBy,
                            LastEditDate = instance.ModifiedDate,
                            LastEditedBy = instance.ModifiedBy,
                            instance.Distribution.DisplayName,
                            instance.Schedule.Enabled,
                            instance.Schedule.ExecutionState,
                            instance.Schedule.ExecutionStateDate,
                            instance.Schedule.NextUtcClosingTime,
                            instance.Schedule.LastUtcExecutionTime,
                            instance.Schedule.RecurrenceSet.Recurrences.Last().EndDate,
                            instance.Schedule.Description,
                            instance.Name,
                            instance.JournalEntry.Job,
                            instance.SharedPolicyTemplateId,
                            instance.Distribution
                        });
                    }
                    else
                    {
                        throw new RestException(404);
                    }
                });

            app.Route("docs/schedules/{scheduleId}")
                .Get(async ctx =>
                {
                    var id = ctx.Parameters["scheduleId"];
                    var policy = ctx.GetPolicy(Guid.Parse(id));
                    if (policy == null)
                    {
                        throw new RestException(404);
                    }
                    await ctx.SendAsync(new
                    {
                        _links = new { self = new { href = ctx.Request.Uri.ToString() } },
                        Id = id,
                        policy.Owner,
                        policy.CreatedDate,
                        policy.CreatedBy,
                        LastEditDate = policy.ModifiedDate,
                        LastEditedBy = policy.ModifiedBy,
                        policy.Distribution.DisplayName,
                        policy.Schedule.Enabled,
                        policy.Schedule.ExecutionState,
                        policy.Schedule.ExecutionStateDate,
                        policy.Schedule.NextUtcClosingTime,
                        policy.Schedule.LastUtcExecutionTime,
                        policy.Schedule.RecurrenceSet.Recurrences[policy.Schedule.RecurrenceSet.Recurrences.Length - 1].EndDate,
                        policy.Schedule.Description,
                        policy.Name,
                        policy.JournalEntry.Job,
                        policy.SharedPolicyTemplateId,
                        policy.Distribution
                    });
                })
                .Delete(async ctx =>
                {
                    var id = ctx.Parameters["scheduleId"];
                    var controller = ctx.GetController();
                    await controller.RemovePolicies_D(ctx.GetAuthToken(), new[]
                    {
                        Guid.Parse(id)
                    });
                })
                .Update(async ctx =>
                {
                    var id = ctx.Parameters["scheduleId"];
                    var model = new
                    {
                        Name = (string)null,
                        Enabled = false,
                        DocumentFormat = (string)null,
                        ReportParameters = new
                        {
                            Parameters = new[] {new {Name = (string)null, Domain = (string)null, Values = (string[]) null}}
                        },
                        EMail = new
                        {
                            Cc = (string[]) null,
                            Bcc = (string[]) null,
                            To = (string[]) null,
                            ReplyTo = (string[]) null,
                            DefaultFileName = (string)null,
                            Subject = (string)null,
                            Message = (string)null
                        },
                        FileShare = new {FileName = (string) null},
                        FileSystem = new {FileName = (string) null},
                        Recurrences = new[]
                        {
                            new
                            {
                                RecurrencePattern = new object(),
                                EndDateTime = (DateTime?) null
                            }
                        }
                    };
                    var body = await ctx.BindBodyAsync(model);
                    var controller = ctx.GetController();
                    var policiesQueryResult = await controller.SelectPolicies_D_A(ctx.GetAuthToken(), new PolicyInstanceQuery
                    {
                        Id = Guid.Parse(id)
                    });
                    var policyInstanceQueryResult = policiesQueryResult as PolicyInstanceQueryResult;
                    if (policyInstanceQueryResult == null)
                    {
                        throw new RestException(404);
                    }
                    var policy = policyInstanceQueryResult.Instance;
                    policy.ModifiedBy = ctx.GetCurrentUser().Name;
                    policy.ModifiedDate = DateTime.UtcNow;
                    policy.Name = body.Name;
                    policy.Schedule.Enabled = body.Enabled;
                    if (policy.Distribution is EMailDistribution)
                    {
                        //replace content urls with temporary resource url
                        (policy.Distribution as EMailDistribution).BaseUri = string.Format("./{0}", ResourceUrlBuilder.GetTemporaryResourceUrl());
                    }
                    string name = ((object)body.ReportParameters.Parameters[0].Name == null) ? null : body.ReportParameters.Parameters[0].Name;
                    string values = ((object)body.ReportParameters.Parameters[0].Values == null)  ? null : body.ReportParameters.Parameters[0].Values.ToString();
                    if ((name != null) | (values != null))
                    {
                        policy.JournalEntry = new JournalEntryTemplate
                        {
                            Priority = JournalEntryPriority.Normal,
                            Job = new Job
                            {
                                Tasks = new[]
                                {
                                    new QuaveRen.Server.Remoting.Controller.Task
                                    {
                                        Definition =
                                            new RenderReportTask
                                            {
                                                ReportId = policy.TargetId,
                                                Name = name,
                                                ReportType = GetReportEngineType(ctx, (DocumentId)policy.TargetId),
                                                UrlTemplate = ResourceUrlBuilder.GetUrlTemplate(),
                                                Extension = body.DocumentFormat,
                                                IsReportPersistent = true,
                                                Parameters = {new ReportParameter(body.ReportParameters.Parameters[0].Name, body.ReportParameters.Parameters[0].Domain, body.ReportParameters.Parameters[0].Values)
                                                }
                                            }.GetProperties()
                                    }
                                }
                            }
                        };
                    }
                    else
                    {
                        policy.JournalEntry = new JournalEntryTemplate
                        {
                            Priority = JournalEntryPriority.Normal,
                            Job = new Job
                            {
                                Tasks = new[]
                                {
                                    new QuaveRen.Server.Remoting.Controller.Task
                                    {
                                        Definition =
                                            new RenderReportTask
                                            {
                                                ReportId = policy.TargetId,
                                                Name = body.Name,
                                                ReportType = GetReportEngineType(ctx, (DocumentId)policy.TargetId),
                                                UrlTemplate = ResourceUrlBuilder.GetUrlTemplate(),
                                                Extension = body.DocumentFormat,
                                                IsReportPersistent = true
                                            }.GetProperties()
                                    }
                                }
                            }
                        };
                    }

                    // Each distribution is keyed by the name of its section in the body.
                    var distributions = new System.Collections.Generic.KeyValuePair<string, object>[] { };
                    if (body.EMail != null)
                    {
                        distributions = distributions.Concat(new[]
                        {
                            new System.Collections.Generic.KeyValuePair<string, object>("EMail", new
                            {
                                body.EMail.To,
                                body.EMail.Cc,
                                body.EMail.Bcc,
                                body.EMail.DefaultFileName,
                                body.EMail.Subject,
                                body.EMail.Message
                            })
                        }).ToArray();
                    }
                    if (body.FileShare != null)
                    {
                        distributions = distributions.Concat(new[]
                        {
                            new System.Collections.Generic.KeyValuePair<string, object>("FileShare", new
                            {
                                body.FileShare.FileName
                            })
                        }).ToArray();
                    }
                    if (body.FileSystem != null)
                    {
                        distributions = distributions.Concat(new[]
                        {
                            new System.Collections.Generic.KeyValuePair<string, object>("FileSystem", new
                            {
                                body.FileSystem.FileName
                            })
                        }).ToArray();
                    }
                    var descr = string.Empty;
                    if ((distributions != null) & (distributions.Any()))
                    {
                        dynamic distr = new ExpandoObject();
                        foreach (var distItem in distributions)
                        {
                            ((System.Collections.Generic.IDictionary<string, object>) distr).Add(distItem.Key, distItem.Value);
                        }

                        policy.Distribution = DistributionMethodsManager.DeserializeFromObject("eGov", ((object) distr));

                        foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(policy.Distribution))
                        {
                            var value = descriptor.GetValue(policy.Distribution);
                            if ((value == null) || (value is string && string.IsNullOrWhiteSpace((string)value))) continue;
                            descr += $"{descriptor.DisplayName}={value}; ";
                        }
                        if (descr.Length > 0)
                        {
                            descr = descr.Remove(descr.Length - 2);
                        }

                        policy.Distribution.DisplayName = descr;
                    }
                    

                    var recurrences = new System.Collections.Generic.List<ReportingExtension.Scheduling.Recurrence>();
                    foreach (var recurrence in body.Recurrences)
                    {
                        if (recurrence.RecurrencePattern is JObject)
                        {
                            var recurrenceData = (JObject)recurrence.RecurrencePattern;
                            var result = ((JObject)recurrenceData.Root.First.First.First).ToObject<ReportingExtension.Scheduling.Recurrence>();
                            recurrences.Add(result);
                        }
                    }
                    policy.Schedule.RecurrenceSet = new ReportingExtension.Scheduling.RecurrenceSet
                    {
                        Recurrences = recurrences.ToArray(),
                        TimeZone = ReportingExtension.Scheduling.TimeZoneInfoInstance.LocalTimeZone
                    };
                    
                    await controller.AddPolicies(ctx.GetAuthToken(), new[] { policy }, false);
                    ctx.Response.StatusCode = 204;
                });

            app.Route("docs/schedules/{scheduleId}/history")
                .Get(async ctx =>
                {
                    var id = ctx.Parameters["scheduleId"];
                    var entries = ctx.GetScheduleHistory(null, id);
                    await ctx.SendAsync(new
                    {
                        _links = new { self = new { href = ctx.Request.Uri.ToString() } },
                        records = entries.Select(e => new
                        {
                            e.DisplayName,
                            e.EntryId,
                            e.ExecutionTime,
                            e.Status
                        })
                    });
                });

            return app;
#else
            app.Route("docs/reports/{id}/schedules")
                .Get(GetSchedules);
            app.Route("docs/reports/{id}/schedules/history")
                .Get(GetScheduleHistory);
            app.Route("docs/reports/{id}/schedules/create/{templateId}")
                .Get(CreateSchedule)
                .Post(CreateSchedule);
            app.Route("docs/sharedpolicytemplates/{id}/schedule")
                .Get(GetScheduleTemplate);
            app.Route("docs/schedules/{scheduleId}")
                .Get(GetSchedule)
                .Delete(DeleteSchedule)
                .Update(UpdateSchedule);
            app.Route("docs/schedules/{scheduleId}/history")
                .Get(GetHistory);
            return app;
#endif
        }

        private static void ValidatePolicy(IOwinContext ctx, IControllerService controller, Policy policy)
        {
            var user = ctx.GetCurrentUser();
            var name = policy.Name;

            if (string.IsNullOrWhiteSpace(name) || name.StartsWith(".") || name.IndexOfAny(@"<>\\:?*/|""&".ToCharArray()) >= 0)
                throw new Errors.ArsException("InvalidScheduleName", SR.InvalidScheduleName);

            if (user.Roles.Contains("Administrator"))
                return;

            var queryResult = controller.SelectPolicies(ctx.GetAuthToken(), new PolicyComparsionQuery
            {
                Policy = policy
            }) as PolicyCollectionQueryResult;

            if (queryResult != null && queryResult.Collection != null && queryResult.Collection.Length > 0)
            {
                var names = queryResult.Collection.Select(p => p.Name);
                throw new Errors.ArsException("DuplicateSchedule", string.Format(SR.CannotSaveSchedule_DuplicatesFound, string.Join(", ", names)));
            }
        }
        

        #if false // older copy of CreateSchedule: RestImpl.AboutScheduleAndTagHandlers.cs holds the one built
        private static async System.Threading.Tasks.Task CreateSchedule(IOwinContext ctx)
        {
            var id = ctx.Parameters["id"];
            var templateId = ctx.Parameters["templateId"];
            var controller = ctx.GetController();
            var runner = ctx.GetRunnerService();
            var token = ctx.GetAuthToken();
            var policy = new Policy
            {
                TargetId = id,
                SharedPolicyTemplateId = new DocumentId(templateId),
                Requestor = null,
                JournalEntry = null,
                Distribution = null,
                Id = Guid.NewGuid(),
                Name = "temp",
                Schedule = new Schedule
                {
                    Enabled = true
                }
            };

            var model = new
            {
                Name = (string)null,
                ReportId = (string)null,
                Enabled = false,
                TemplateId = (string)null,
                DocumentFormat = (string)null,
                ReportParameters = new
                {
                    Parameters = new[] { new { Name = (string)null, Domain = (string)null, Values = (string[])null } }
                },
                EMail = new
                {
                    Cc = (string[])null,
                    Bcc = (string[])null,
                    To = (string[])null,
                    ReplyTo = (string[])null,
                    DefaultFileName = (string)null,
                    Subject = (string)null,
                    Message = (string)null
                },
                FileShare = new { FileName = (string)null },
                FileSystem = new { FileName = (string)null },
                Recurrences = new[]
                {
                    new
                    {
                        RecurrencePattern = new object(),
                        EndDateTime = (DateTime?) null
                    }
                }
            };

            var body = await ctx.BindBodyAsync(model);
            var requestQueryResult = await controller.SelectPolicies_D_A(null, new RequestQuery { Id = (Guid)controller.SelectPolicies_D(null, new IdCacheQuery { Key = body.ReportId }) });
            if ((requestQueryResult is RequestQueryResult))
            {
                var requestInfo = ((RequestQueryResult)requestQueryResult).Instance;
                policy.Requestor = ReportParametersHelper.GetReference(requestInfo.Policy.Requestor);
                policy.JournalEntry = requestInfo.Policy.JournalEntry;
                policy.Distribution = requestInfo.Policy.Distribution;
            }
            else
            {
                throw new RestException(400);
            }
            policy.Schedule.Enabled = body.Enabled;
            policy.Name = body.Name;
            policy.TargetId = body.ReportId;

            var templatesQueryResult = await runner.Execute_D_A(null, new SharedPolicyTemplateInstanceTask
            {
                Id = new DocumentId(body.TemplateId)
            });
            if (!(templatesQueryResult is SharedPolicyTemplateInstanceTaskResult))
            {
                throw new RestException(400);
            }
            var templatesInstance = ((SharedPolicyTemplateInstanceTaskResult)templatesQueryResult).Instance;
            policy.Schedule.RecurrenceSet = templatesInstance.RecurrenceSet;
            policy.CachePolicy = templatesInstance.CachePolicy;

            string name = ((object)body.ReportParameters.Parameters[0].Name == null) ? null : body.ReportParameters.Parameters[0].Name;
            string values = ((object)body.ReportParameters.Parameters[0].Values == null) ? null : body.ReportParameters.Parameters[0].Values.ToString();
            if ((name != null) | (values != null))
            {
                policy.JournalEntry = new JournalEntryTemplate
                {
                    Priority = JournalEntryPriority.Normal,
                    Job = new Job
                    {
                        Tasks = new[]
                        {
                                new QuaveRen.Server.Remoting.Controller.Task
                                {
                                    Definition =
                                        new RenderReportTask
                                        {
                                            ReportId = policy.TargetId,
                                            Name = name,
                                            ReportType = GetReportEngineType(ctx, (DocumentId)policy.TargetId),
                                            UrlTemplate = ResourceUrlBuilder.GetUrlTemplate(),
                                            Extension = body.DocumentFormat,
                                            IsReportPersistent = true,
                                            Parameters = {new ReportParameter(body.ReportParameters.Parameters[0].Name, body.ReportParameters.Parameters[0].Domain, body.ReportParameters.Parameters[0].Values)
                                            }
                                        }.GetProperties()
                                }
                            }
                    }
                };
            }
            else
            {
                policy.JournalEntry = new JournalEntryTemplate
                {
                    Priority = JournalEntryPriority.Normal,
                            Job = new Job
                            {
                                Tasks = new[]
                                {
                                        new QuaveRen.Server.Remoting.Controller.Task
                                        {
                                            Definition =
                                                new RenderReportTask
                                                {
                                                    ReportId = policy.TargetId,
                                                    Name = body.Name,
                                                    ReportType = GetReportEngineType(ctx, (DocumentId)policy.TargetId),
                                                    UrlTemplate = ResourceUrlBuilder.GetUrlTemplate(),
                                                    Extension = body.DocumentFormat,
                                                    IsReportPersistent = true
                                                }.GetProperties()
                                        }
                                    }
                            }
                };
            }
            

            if (body.EMail != null)
            {
                policy.Distribution = new EMailDistribution
                {
                    To = body.EMail.To,
                    Cc = body.EMail.Cc,
                    Bcc = body.EMail.Bcc,
                    DefaultFileName = body.EMail.DefaultFileName,
                    Subject = body.EMail.Subject,
                    Message = body.EMail.Message ?? "",
                    DocumentParameter = body.DocumentFormat,
                    UseAlReportHTMLEmailTemplate = false,
                    BaseUri = string.Format("./{0}", ResourceUrlBuilder.GetTemporaryResourceUrl())
                };
            }
            
            if (body.FileSystem != null)
            {
                policy.Distribution = new FileSystemDistribution
                {
                    FileName = body.FileSystem.FileName,
                    DocumentParameter = body.DocumentFormat
                };
            }
            if (body.FileShare != null)
            {
                policy.Distribution = new FileShareDistribution
                {
                    FileName = body.FileShare.FileName,
                    DocumentParameter = body.DocumentFormat
                };
            }
            var recurrences = new System.Collections.Generic.List<ReportingExtension.Scheduling.Recurrence>();
            foreach (var recurrence in body.Recurrences)
            {
                if (recurrence.RecurrencePattern is JObject)
                {
                    var recurrenceData = (JObject)recurrence.RecurrencePattern;
                    var result = ((JObject)recurrenceData.Root.First.First.First).ToObject<ReportingExtension.Scheduling.Recurrence>();
                    recurrences.Add(result);
                }
            }
            policy.Schedule.RecurrenceSet = new ReportingExtension.Scheduling.RecurrenceSet
            {
                Recurrences = recurrences.ToArray(),
                TimeZone = ReportingExtension.Scheduling.TimeZoneInfoInstance.LocalTimeZone
            };

            await controller.AddPolicies(token, new[] { policy }, false);
            ctx.Response.ContentType = "application/json";
            await ctx.SendAsync(new
            {
                Name = policy.Name,
                Id = policy.Id,
                TargetId = policy.TargetId,
                Version = typeof(CreateScheduleResult).Namespace == "QuaveRen.Server.Storage.Rest" ? "ReportingService2005" : ((ReportingExtensibility.Rest.v2011.CreateScheduleResult)(object)new CreateScheduleResult()).Version
            });
        }
        #endif

        private static Policy GetPolicy(this IOwinContext context, Guid id)
        {
            var token = context.GetAuthToken();

            return context.GetController()
                .IfNotNull(c => c.SelectPolicies(token, new PolicyInstanceQuery { Id = id }) as PolicyInstanceQueryResult)
                .IfNotNull(x => x.Instance);
        }

        private static System.Collections.Generic.IEnumerable<Policy> GetSchedules(this IOwinContext context, String reportId)
        {
            var token = context.GetAuthToken();
            return ControllerSchedulesApi.GetReportSchedules(context.GetController(), reportId, token);
        }

        private static System.Collections.Generic.IEnumerable<PolicyHistoryEntry> GetScheduleHistory(this IOwinContext ctx, String reportId)
        {
            return GetScheduleHistory(ctx, reportId, null);
        }

        private static System.Collections.Generic.IEnumerable<PolicyHistoryEntry> GetScheduleHistory(this IOwinContext ctx, String reportId, params String[] scheduleIds)
        {
            var token = ctx.GetAuthToken();
            var query = new PolicyHistoryQuery
            {
                TargetId = reportId,
                PolicyIds = scheduleIds
            };

            var entries = ctx.GetController()
                .IfNotNull(c => c.SelectPolicies(token, query) as PolicyHistoryQueryResult)
                .IfNotNull(x => x.History);

            return entries ?? Enumerable.Empty<PolicyHistoryEntry>();
        }

        private static void UpdatePolicy(IOwinContext ctx, Policy policy, ReportSchedule schedule)
        {
            policy.Schedule.Enabled = false;
            var user = ctx.GetCurrentUser();
            policy.ModifiedBy = user.Name;
            policy.ModifiedDate = DateTime.UtcNow;

            policy.Distribution = schedule.Distribution;

            if (policy.SharedPolicyTemplateId != schedule.TemplateId)
            {
                var data = ctx.OpenDocumentSession(session =>
                {
                    var template = session.Get<QuaveRen.Server.Documents.SharedPolicyTemplate>(schedule.TemplateId);
                    if (template == null)
                    {
                        throw new Errors.ArsException("ScheduleTemplateNotFound", string.Format(SR.ScheduleTemplateNotFound, schedule.TemplateId));
                    }

                    var templateData = session.GetData(template);
                    if (templateData == null)
                    {
                        throw new Errors.ArsException("InvalidScheduleTemplateData", string.Format(SR.ScheduleTemplateHasInvalidData, schedule.TemplateId));
                    }

                    return templateData;
                });

                policy.SharedPolicyTemplateId = schedule.TemplateId;
                policy.CachePolicy = data.CachePolicy.ConvertTo<Remoting.Controller.CachePolicy>();
                policy.Schedule.RecurrenceSet = data.RecurrenceSet.ConvertTo<Remoting.Controller.RecurrenceSet>();
            }
            if (policy.Distribution is EMailDistribution)
            {
                //replace content urls with temporary resource url
                (policy.Distribution as EMailDistribution).BaseUri = string.Format("./{0}", ResourceUrlBuilder.GetTemporaryResourceUrl());
            }
            policy.Name = schedule.Name;
            policy.TargetId = schedule.ReportId;
            policy.Schedule.Enabled = schedule.Enabled;

            if (policy.JournalEntry == null)
            {
                policy.JournalEntry = new JournalEntryTemplate { Priority = JournalEntryPriority.Normal };
            }

            policy.JournalEntry.Job = CreateJob(ctx, schedule);
        }

        private static SharedPolicyTemplateData GetData(this TeslaDb.Common.IDocumentSession session, TeslaDb.Common.IDocumentEnvelope<QuaveRen.Server.Documents.SharedPolicyTemplate> doc)
        {
            using (var stream = session.GetCollection<QuaveRen.Server.Documents.SharedPolicyTemplate>().OpenContentRead(doc))
            {
                var decompressed = stream.ToByteArray().DecompressGZip();
                return SharedPolicyTemplateDataSerializer.Deserialize(new MemoryStream(decompressed));
            }
        }

        private static Job CreateJob(IOwinContext ctx, String name, String reportId, String format)
        {
            return CreateJob(ctx, new ReportSchedule { Name = name, ReportId = reportId, DocumentFormat = format });
        }

        private static Job CreateJob(IOwinContext ctx, ReportSchedule schedule)
        {
            var userInfoValue = ctx.GetUserInfo();
            var task = new RenderReportTask
            {
                ReportId = schedule.ReportId,
                Name = schedule.Name,
                ReportType = GetReportEngineType(ctx, (DocumentId)schedule.ReportId),
                UrlTemplate = ResourceUrlBuilder.GetUrlTemplate(),
                Extension = schedule.DocumentFormat,
                IsReportPersistent = true,
                UserContext = userInfoValue.UserContext,
                TenantCode = userInfoValue.TenantCode
            };

            if (schedule.ReportParameters != null)
            {
                task.Parameters.AddRange(schedule.ReportParameters.Select(p => new ReportParameter(p.Name, p.Domain, p.Values)));
            }

            return new Job
            {
                Tasks = new[]
                {
                    new QuaveRen.Server.Remoting.Controller.Task
                    {
                        Definition = task.GetProperties()
                    }
                }
            };
        }

        internal static bool CheckExportExtension(ReportEngineType reportType, String extensionName)
        {
            if (extensionName == null)
            {
                return true;
            }

            String currentExtensionName;
            switch (reportType)
            {
                case ReportEngineType.QuaveRen:
                    currentExtensionName = ArExtensions.FirstOrDefault(ext => ext.Equals(extensionName, StringComparison.OrdinalIgnoreCase));
                    break;
                case ReportEngineType.DDRceport:
                    currentExtensionName = DdrExtensions.FirstOrDefault(ext => ext.Equals(extensionName, StringComparison.OrdinalIgnoreCase));
                    break;
                default:
                    throw new ArgumentOutOfRangeException("reportType");
            }
            return currentExtensionName != null;
        }

        private static UserInfo GetUserInfo(this IOwinContext ctx)
        {
            String token = ctx.GetAuthToken();
            ISecurityProvider securityProvider = ctx.GetService<ISecurityProvider>();
            if (securityProvider == null)
            {
                return new UserInfo();
            }
            UserContext userContext = securityProvider.GetUserContext(token);

            return new UserInfo { UserContext = userContext == null ? null : userContext.Serialize(), TenantCode = securityProvider.GetCacheKeySalt(token) };
        }

        private static ReportEngineType GetReportEngineType(IOwinContext ctx, DocumentId reportId)
        {
            var doc = ctx.OpenDocumentSession(session =>
            {
                var target = session.Get<QuaveRen.Server.Documents.Report>(reportId);
                if (target == null)
                    throw new Errors.ArsException("InvalidReportContent", SR.InvalidReportContent);
                return target;
            });
            return doc.Value.Type.ToRendererType();
        }
    }
}
