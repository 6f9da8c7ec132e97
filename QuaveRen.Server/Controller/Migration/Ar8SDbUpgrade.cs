using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using QuaveRen.Server.Controller;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Journal;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;

namespace QuaveRen.Server.Controller.Migration
{

	/// <summary>
	/// Upgrades Sidewinder 8 databases to the latest
	/// </summary>
	internal static class Ar8SDbUpgrade
	{
		/// <summary>
		/// Only a schedule database at this version is migrated; afterwards it is set to the next
		/// version, so a rerun skips it.
		/// </summary>
		private const int V8ScheduleDbVersion = 9;
		private const string IdMappingFile = "upgrade_mapping.json";

		public static void Upgrade()
		{
			var sidewinderDb = ConfigurationManager.AppSettings["Settings.SidewinderConnection"];
			// The connection string's value is treated as a file path, and the mapping file is
			// looked for in that directory.
			Upgrade(Path.GetDirectoryName(ConfigurationManager.ConnectionStrings[sidewinderDb].ConnectionString));
		}

		private static void Upgrade(string path)
		{
			var file = new FileInfo(Path.Combine(path, IdMappingFile));
			// Without a mapping file there is nothing to remap, and the file is deleted once
			// migration succeeds, so its presence marks pending work.
			if (!file.Exists)
			{
				return;
			}

			try
			{
				var mapper = new MigrationMapper(file);
				UpgradeScheduleDb(mapper);
				UpgradeJournalDb(mapper);
				// We are done
				file.Delete();
			}
			catch (Exception ex)
			{
				// A failed migration is logged and swallowed so that startup goes on; only the
				// message is kept.
				DiagContext.Controller.TraceWarning("Failed to update ids for schedules after upgrade: " + ex.Message);
			}
		}

		/// <summary>
		/// Upgrade schedules to have the proper report ids.
		/// </summary>
		/// <remarks>
		/// Upgrade is only for event-based schedules as it might affect snapshots in TeslaDb
		/// and so wouldn't be able to figure out the original/target paths.
		/// </remarks>
		private static void UpgradeScheduleDb(MigrationMapper mapper)
		{
			using (var db = new ScheduleDataContext())
			{
				var dbVersion = db.DBVersions.SingleOrDefault();
				if (dbVersion == null || dbVersion.Version != V8ScheduleDbVersion)
				{
					// No migration should be performed
					return;
				}

				// Only policies of type 0 that have a target are remapped; all others keep their
				// ids.
				foreach (var policy in db.Policies.Where(p => p.TargetId != null).Where(p => p.Type == 0L))
				{
					policy.TargetId = mapper.MapId(policy.TargetId, Conventions.GetCollectionName<Report>());
					policy.SharedPolicyTemplateId = mapper.MapId(policy.SharedPolicyTemplateId, Conventions.GetCollectionName<ScheduleTemplate>());

					var job = policy.JobEntryTemplate.Data.FromBinaryData<Implementation.Job>();
					if (job != null && job.Tasks != null)
					{
						foreach (var task in job.Tasks)
						{
							UpdateTaskDefinition(mapper, task);
						}

						// Written back for every policy whose job has a task list, even if no id
						// changed.
						policy.JobEntryTemplate.Data = job.ToBinaryData();
					}
				}

				// The version row is swapped in the same SaveChanges as the policy updates, so ids
				// and version commit together.
				db.DBVersions.Add(new DBVersion { Version = dbVersion.Version + 1 });
				db.DBVersions.Remove(dbVersion);
				db.SaveChanges();
			}
		}

		/// <summary>
		/// Upgrade journal tasks to have the proper report ids.
		/// </summary>
		/// <remarks>
		/// Upgrade is only for journal entries with report/export tasks as it might affect snapshots in TeslaDb
		/// and so its impossible to figure out the original/target report ids.
		/// Null references are not supported as unsupported before.
		/// </remarks>
		private static void UpgradeJournalDb(MigrationMapper mapper)
		{
			using (var db = new JournalDataContext())
			{
				// The journal has no version check, so every task is decoded; only tasks whose id
				// changed are written back.
				foreach (var task in db.Tasks)
				{
					var definition = Journal.PersistentTask.Create(task.Job.AccessionCode, task.Data).Definition;
					if (UpdateTaskDefinition(mapper, definition))
					{
						task.Data = PersistentTask.CreateData(definition);
					}
				}

				db.SaveChanges();
			}
		}

		private static bool UpdateTaskDefinition(MigrationMapper mapper, ITaskDefinition task)
		{
			var reportTask = task as ReportTask;
			if (reportTask != null)
			{
				var mappedId = mapper.MapId(reportTask.ReportId, Conventions.GetCollectionName<Report>());
				// True only when the id actually changed, so callers can skip rewriting unchanged
				// tasks.
				if (mappedId != reportTask.ReportId)
				{
					reportTask.ReportId = mappedId;
					return true;
				}
			}

			var exportTask = task as ExportDocumentTask;
			if (exportTask != null)
			{
				var mappedId = mapper.MapId(exportTask.ReportId, Conventions.GetCollectionName<Report>());
				if (mappedId != exportTask.ReportId)
				{
					exportTask.ReportId = mappedId;
					return true;
				}
			}

			return false;
		}

		private class MigrationMapper
		{
			/// <summary>
			/// Outer key is a collection name and inner keys map an old id to its new id, e.g. {
			/// "coll": { "old1": "new1" } }.
			/// </summary>
			private readonly Dictionary<string, Dictionary<string, string>> _idMapper = new Dictionary<string, Dictionary<string, string>>();

			public MigrationMapper(FileInfo file)
			{
				using (var fileStream = file.OpenRead())
				using (var reader = new JsonTextReader(new StreamReader(fileStream)))
				{
					foreach (var mapping in JObject.Load(reader).Properties())
					{
						_idMapper.Add(
							mapping.Name,
							(mapping.Value as JObject)
								.IfNotNull(x => x.Properties().ToDictionary(
									property => property.Name,
									property => property.Value.ToObject<string>()
								)));
					}
				}
			}

			public string MapId(string id, string collection)
			{
				Dictionary<string, string> collectionMap;
				string mappedId;
				// An id with no entry for its collection is returned unchanged.
				if (id != null && _idMapper.TryGetValue(collection, out collectionMap) && collectionMap.TryGetValue(id, out mappedId))
				{
					return mappedId;
				}
				return id;
			}
		}
	}
}
