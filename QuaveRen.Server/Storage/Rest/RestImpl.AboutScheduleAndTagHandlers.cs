/*
 * Handles HTTP requests in an OWIN pipeline for product information, report schedules and tags.
 * ArsInit stores the service provider in each request context under KeyServices before calling the
 * next middleware, so handlers further down the same pipeline run with it already set. The
 * schedule handlers read and insert policies through the controller and write them back as JSON
 * reports. The tag handlers do all their reading and writing inside a document session opened on
 * the request context.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Storage.Resources;
using Microsoft.Owin;
using Newtonsoft.Json.Linq;
using Owin.Routing;
using TeslaDb.Common;
using TeslaDb.Server;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using EMailDistribution = QuaveRen.Server.Scheduling.EMailDistribution;
using Schedule = QuaveRen.Server.Remoting.Controller.Schedule;

namespace QuaveRen.Server.Storage.Rest
{
	internal static partial class RestImpl
	{
		public static Func<IOwinContext, Func<Task>, Task> ArsInit(IServiceProvider serviceProvider)
		{
			// The returned middleware captures the provider once, then sets it on every request
			// before awaiting next, so later handlers see it.
			return async (ctx, next) =>
			{
				ctx.Set(KeyServices, serviceProvider);
				await next();
			};
		}

		public static async Task GetAbout(IOwinContext ctx)
		{
			var executingAssembly = Assembly.GetExecutingAssembly();
			var assemblyVersion = executingAssembly.GetName().Version.ToString();
			// If the assembly carries no product attribute, the response has an empty Product
			// string instead of failing.
			var productAttribute = executingAssembly.GetCustomAttributes(false)
				.FirstOrDefault(x => x is AssemblyProductAttribute) as AssemblyProductAttribute;

			await ctx.WriteJson(new
			{
				Version = assemblyVersion,
				Product = productAttribute == null ? string.Empty : productAttribute.Product,
				CultureName = "en-us"
			});
		}

		public static async Task GetSchedule(IOwinContext ctx)
		{
			var scheduleId = ctx.GetRouteValue<Guid>("scheduleId");
			await ctx.WriteJson(GetPolicy(ctx, scheduleId).IfNotNull(p => p.ToReportSchedule()));
		}

		public static async Task CreateSchedule(IOwinContext ctx)
		{
			var id = ctx.GetRouteValue("id");
			var templateId = ctx.GetRouteValue("templateId");
			var controller = GetController(ctx);
			var authToken = ctx.GetAuthToken();
			var user = ctx.GetCurrentUser();

			string scheduleNamePrefix;

			// A missing template or unreadable template data throws ArsException here, before
			// anything is inserted.
			var data = ctx.OpenDocumentSession(session =>
			{
				var template = session.Get<SharedPolicyTemplate>(templateId);
				if (template == null)
				{
					throw new ArsException("ScheduleTemplateNotFound", string.Format(SR.ScheduleTemplateNotFound, templateId));
				}
				var templateData = GetData(session, template);
				if (templateData == null)
				{
					throw new ArsException("InvalidScheduleTemplateData", string.Format(SR.ScheduleTemplateHasInvalidData, templateId));
				}
				return templateData;
			});
			
			// The new name is the prefix, a space, and the smallest positive number not already
			// used by a schedule of this target. For example, with "Daily 1" and "Daily 2"
			// present, the name is "Daily 3". With only "Daily 2" present, it is "Daily 1". A null
			// prefix yields names such as " 1".
			scheduleNamePrefix = ctx.ReadJObject().Value<string>("scheduleNamePrefix") + " ";
			var schedules = GetSchedules(ctx, id).ToList();
			var index = 1;
			while (schedules.Any(s => s.Name == scheduleNamePrefix + index))
			{
				index++;
			}

			var scheduleName = scheduleNamePrefix + index;
			// Guid.Empty is a placeholder until InsertPolicy returns the real id, and the schedule
			// always starts disabled.
			var policy = new Policy
			{
				PolicyType = PolicyType.Schedule,
				Id = Guid.Empty,
				Name = scheduleName,
				TargetId = id,
				SharedPolicyTemplateId = templateId ?? string.Empty,
				CreatedBy = user.Name,
				ModifiedBy = user.Name,
				CreationDate = DateTime.UtcNow,
				ModifiedDate = DateTime.UtcNow,
				CachePolicy = data.CachePolicy.ConvertTo<Remoting.Controller.CachePolicy>(),
				Schedule = new Schedule { Enabled = false, RecurrenceSet = data.RecurrenceSet.ConvertTo<Remoting.Controller.RecurrenceSet>() },
				Distribution = data.DistributionMethod,
			};

			if (policy.Distribution is EMailDistribution)
			{
				(policy.Distribution as EMailDistribution).BaseUri = string.Format("./{0}", ResourceUrlBuilder.GetTemporaryResourceUrl());
			}

			policy.JournalEntry = new JournalEntryTemplate { Priority = JournalEntryPriority.Normal, Job = CreateJob(ctx, scheduleName, id, data.RenderingFormat) };

			// The insert returns the id assigned to the new policy.
			policy.Id = controller.InsertPolicy(authToken, policy);

			// Re-reading after the insert makes the response reflect the stored policy rather than
			// the locally built object.
			policy = GetPolicy(ctx, policy.Id);

			await ctx.WriteJson(policy.ToReportSchedule());
		}

		public static async Task GetHistory(IOwinContext ctx)
		{
			var scheduleId = ctx.GetRouteValue("scheduleId");
			// Guid.Parse throws on a route value that is not a GUID. An unknown schedule yields an
			// empty JSON array rather than an error.
			var schedule = GetPolicy(ctx, Guid.Parse(scheduleId));

			if (schedule == null)
			{
				await ctx.WriteJson(new object[0]);
				return;
			}

			var historyEntities = GetScheduleHistory(ctx, schedule.TargetId, new[] { scheduleId });

			await ctx.WriteJson(historyEntities.Select(h => h.ToHistoryItem()).ToArray());
		}

		public static async Task AddTags(IOwinContext ctx)
		{
			JToken input = ctx.ReadJson();
			var result = ctx.OpenDocumentSession<object>(session =>
			{
				JObject o;
				// A single object returns one AddTag result, and an array returns one per element.
				// Array elements that are not objects are skipped silently. Any other JSON shape
				// raises InvalidJsonInput.
				if ((o = input as JObject) != null)
				{
					return AddTag(session, o);
				}
				if (input is JArray)
				{
					var ids = ((JArray)input)
						.Select(item => new { item, o = item as JObject })
						.Where(a => a.o != null)
						.Select(a => AddTag(session, a.o))
						.ToArray();
					return ids.Select(id => id).ToArray();
				}
				throw new ArsException("InvalidJsonInput", "Invalid JSON input.");
			});
			await ctx.WriteJson(result);
		}

		public static object GetTags(IOwinContext ctx)
		{
			JObject selector = ctx.ReadQuery();
			var personalQuery = selector.Value<bool?>("personalQuery") ?? false;
			// personalQuery is removed so that Find does not treat it as a document field filter.
			selector.Remove("personalQuery");
			return ctx.OpenDocumentSession(session =>
			{
				var user = session.GetCurrentUser();
				return
					Sort(
						session.GetCollection("tags")
							.Find(selector)
							.Where(
								tag =>
								{
									// Without personalQuery every matched tag is kept. With it,
									// only system tags and tags created by the current user are
									// kept, comparing user names case-insensitively.
									return
										!personalQuery ||
										tag.Value.Value<bool>("IsSystem") ||
										string.Equals(tag.CreatedBy, user.Name, StringComparison.InvariantCultureIgnoreCase);
								})
							.Select(doc => doc.ToJObject())
							.ToArray());
			});
		}

		public static bool DeleteTag(IOwinContext ctx)
		{
			return ctx.OpenDocumentSession(session =>
			{
				var id = (DocumentId)ctx.GetRouteValue("id");
				var tags = session.GetCollection<Tag>();
				// An unknown id returns false, but the favorites tag raises
				// InvalidOperationException instead of being removed.
				var tag = tags.Get(id);
				if (tag == null)
				{
					return false;
				}

				if (tag.Value.IsFavorites)
				{
					throw new InvalidOperationException("Unable to delete My Favorites category");
				}

				tags.Remove(tag.Id);
				return true;
			});
		}

		public static object PatchTag(IOwinContext ctx)
		{
			var obj = ctx.ReadJObject();
			
			return ctx.OpenDocumentSession(
				session =>
				{
					var id = (DocumentId)ctx.GetRouteValue("id");
					// ParentTags is taken out only when it is a JSON array. A non-array value
					// stays in obj and is patched like any other field.
					var parentTags = obj
						.IfNotNull(o => o.Property("ParentTags"))
						.IfNotNull(p => p.Value as JArray);

					if (parentTags != null)
					{
						obj.Remove("ParentTags");
					}

					return PatchTag(session, id, ConvertToDocIds(parentTags), obj);
				});
		}

		public static object AssignTags(IOwinContext ctx)
		{
			JObject input = ctx.ReadJObject();
			return ctx.OpenDocumentSession<object>(session =>
			{
				var type = input.Value<string>("collection");
				var id = input.Value<string>("id");
				var tags = input.Value<JArray>("tags") ?? new JArray();
				var systemOnly = input.Value<bool>("systemOnly");
				var ids = input.Value<JArray>("ids");
				// When "ids" is present it takes precedence and "id" is ignored. The handler
				// always returns null.
				if (ids != null)
				{
					AssignTagsToMultipleReports(ids, tags, session, type, systemOnly);
				}
				else
				{
					Assign(session, type, id, tags, systemOnly);
				}
				return null;
			});
		}
	}
}
