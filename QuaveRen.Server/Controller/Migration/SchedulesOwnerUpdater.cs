using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Configuration;

using TeslaDb.Common;

using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Security;
using QuaveRen.Server.Storage;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Controller.Licensing;
using SerializationExtension = QuaveRen.Server.SerializationExtension;
using ReportSchedule = QuaveRen.Server.Documents.ReportSchedule;

namespace QuaveRen.Server.Controller.Migration
{
	/// <summary>
	/// Loads schedules owner and converts schedule creator guid to policy guid
	/// </summary>
	public sealed class SchedulesOwnerUpdater : IDisposable
	{
		/// <summary>
		/// Initializes class <see cref="SchedulesOwnerUpdater"/>.
		/// </summary>
		static SchedulesOwnerUpdater()
		{
			// Resolves a failed load of any name starting with System.Data.Sqlite to an assembly
			// already loaded in the domain. This matches case-insensitively and across versions.
			// The trailing comma matches only that exact simple name. Returning null leaves the
			// load failure to other handlers.
			AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
			{
				if (args.Name.StartsWith("System.Data.Sqlite", StringComparison.InvariantCultureIgnoreCase))
					return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.FullName.StartsWith("System.Data.Sqlite,", StringComparison.InvariantCultureIgnoreCase));
				return null;
			};
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SchedulesOwnerUpdater"/> class.
		/// </summary>
		/// <param name="storeFile">Path to archive file (*.tdb8) to load and patch</param>
		/// <param name="scheduleDbConnectionString">Connection string to the schedule database</param>
		public SchedulesOwnerUpdater(String storeFile, String scheduleDbConnectionString)
		{
			_store = ArsDocumentStore.Create(new ServiceContainer(), false, new System.IO.FileInfo(storeFile));
			_scheduleDbConnectionString = scheduleDbConnectionString;
			// Registers the provider before any ScheduleDataContext is opened.
			EnsureDataProvider();
		}

		/// <summary>
		/// Gets schedules
		/// </summary>
		/// <returns>Enumeration of schedules: Key, Name, Owner, CreatedBy, ReportId</returns>
		public IEnumerable<dynamic> GetReportSchedules()
		{
			// This is an iterator, so nothing runs until enumeration starts. The session and data
			// context stay open until enumeration finishes or the enumerator is disposed.
			using (var session = _store.OpenSession<IRootSession>(Users.LocalAdmin))
			{
				// Materialized before the data context is opened so the scan is not interleaved
				// with policy queries.
				var reportSchedules = session.GetCollection<ReportSchedule>().Scan().ToArray();
				using (var dataContext = new Data.ScheduleDataContext(_scheduleDbConnectionString))
				{
					foreach (var reportSchedule in reportSchedules)
					{
						// new Guid throws if a schedule Id is not a guid, which stops the
						// enumeration.
						var userContext = ResolveUserContext(dataContext, new Guid(reportSchedule.Value.Id));
						yield return new
						{
							Key = reportSchedule.Id,
							Name = reportSchedule.Value.Name,
							Owner = userContext.IfNotNull(uc => uc.ToDictionary()),
							CreatedBy = reportSchedule.CreatedBy,
							ReportId = reportSchedule.Value.ReportId
						};
					}
				}
			}
		}

		/// <summary>
		/// Changes schedule owner
		/// </summary>
		/// <param name="scheduleId">Id of schedule which owner should be changed</param>
		/// <param name="userKey">Key of user which should become schedule owner</param>
		public void UpdateOwner(DocumentId scheduleId, string userKey)
		{
			// Null and empty keys are rejected; whitespace is passed through.
			if(string.IsNullOrEmpty(userKey))
				throw new ArgumentException("Non empty user key is required", "userKey");
			using (var session = _store.OpenSession<IRootSession>(Users.LocalAdmin))
			{
				session.ChangeOwner(Conventions.GetCollectionName<ReportSchedule>(), scheduleId, userKey);
				session.ApplyChanges();
				Console.WriteLine("Schedule {0} owner updated to {1}", scheduleId.ToString(), userKey);
			}
		}

		/// <summary>
		/// Checks if SQLite data provider is registered and registers it if needed
		/// </summary>
		private static void EnsureDataProvider()
		{
			// Drops any existing System.Data.SQLite row and then adds one. Repeated calls leave
			// exactly one entry pointing at SQLiteFactory.
			var config = ConfigurationManager.GetSection("system.data") as DataSet;
			if (config.Tables.IndexOf("DbProviderFactories") > -1)
			{
				if (config.Tables[config.Tables.IndexOf("DbProviderFactories")].Rows.Find("System.Data.SQLite") != null)
					config.Tables[config.Tables.IndexOf("DbProviderFactories")].Rows.Remove(config.Tables[config.Tables.IndexOf("DbProviderFactories")].Rows.Find("System.Data.SQLite"));
			}
			else
				config.Tables.Add("DbProviderFactories");
			config.Tables[config.Tables.IndexOf("DbProviderFactories")].Rows.Add("SQLite Data Provider", ".NET Framework Data Provider for SQLite", "System.Data.SQLite", "System.Data.SQLite.SQLiteFactory, System.Data.SQLite");
		}

		/// <summary>
		/// Deserialzes schedule owner
		/// </summary>
		/// <param name="dataContext">database context</param>
		/// <param name="policyId">Guid of policy which should be deserialized</param>
		/// <returns>Schedules owner <see cref="UserContext"/></returns>
		private static UserContext ResolveUserContext(Data.ScheduleDataContext dataContext, Guid policyId)
		{
			// Returns null at the first missing link: no policy, no job data, data that is not a
			// Job, no RenderReportTask, or no user context.
			var policies = dataContext.Policies.Where(policy => policy.Id == policyId);
			return policies.Select(policy => new {policy, template = policy.JobEntryTemplate}).Select(h => h.template.Data).FirstOrDefault()
				.IfNotNull(c => SerializationExtension.FromBinaryData<IJob>(c) as Implementation.Job)
				.IfNotNull(j => j.Tasks.OfType<RenderReportTask>().FirstOrDefault())
				.IfNotNull(t => t.UserContext)
				.IfNotNull(uc => uc.Deserialize());
		}

		/// <summary>
		/// Releases <see cref="SchedulesOwnerUpdater"/> resource.
		/// </summary>
		public void Dispose()
		{
			_store.Dispose();
		}

		private readonly IDocumentEngine _store;
		private readonly string _scheduleDbConnectionString;
	}
}
