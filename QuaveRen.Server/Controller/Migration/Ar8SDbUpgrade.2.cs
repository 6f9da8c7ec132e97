/*
 * Remaps stored report and schedule-template ids in the schedule and journal databases, using an
 * id mapping JSON file that sits beside the configured database, and then deletes that file.
 * Upgrade finds the directory from app settings, builds a MigrationMapper from the file, and
 * updates the schedule database before the journal database. The file is deleted only when both
 * passes finish, so a failed run keeps it for a later attempt. Errors are logged as warnings, not
 * thrown. Both passes use UpdateTaskDefinition to rewrite report ids inside task definitions.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Journal;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Scheduling;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;

namespace QuaveRen.Server.Controller.Migration
{
	/// <summary>
	///   Supports the 8.1 SP1 DB upgrade to AR Server 8 S
	/// </summary>
	internal static class Ar8SDbUpgrade
	{
		/// <summary>
		/// Schedule database version this pass accepts; at any other version UpgradeScheduleDb does
		/// nothing.
		/// </summary>
		private const int V8ScheduleDbVersion = 9;
		private const string IdMappingFile = "upgrade_mapping.json";

		public static void Upgrade()
		{
			// The app setting holds a connection string name, and the directory of that connection
			// string's value is where the mapping file is looked for.
			string connectionName = ConfigurationManager.AppSettings["Settings.SidewinderConnection"];
			string path = ConfigurationManager.ConnectionStrings[connectionName].ConnectionString;
			Upgrade(Path.GetDirectoryName(path));
		}

		private static void Upgrade(string path)
		{
			FileInfo file = new FileInfo(Path.Combine(path, IdMappingFile));
			// Without a mapping file there is nothing to remap.
			if (!file.Exists)
				return;

			try
			{

				var mapper = new MigrationMapper(file);

				UpgradeScheduleDb(mapper);
				UpgradeJournalDb(mapper);
				// Reached only when both database passes succeed.
				file.Delete();

			}
			catch (Exception e)
			{
				DiagContext.Controller.TraceWarning("Failed to update ids for schedules after upgrade: {0}", e);
			}
		}

		private static void UpgradeScheduleDb(MigrationMapper mapper)
		{
			using (var context = new ScheduleDataContext())
			{
				var dbVersion = context.DBVersions.SingleOrDefault();
				// Runs only at exactly version 9 and moves the database to 10 afterwards, so a
				// second run over the same database skips it.
				if (dbVersion == null || dbVersion.Version != V8ScheduleDbVersion)
					return;

				var policies = 
					context.Policies
						.Where(p => p.TargetId != null)
						.Where(p => p.Type == PolicyKind.Schedule);

				foreach (var policy in policies)
				{
					policy.TargetId = mapper.MapId(policy.TargetId, Conventions.GetCollectionName<Report>());
					policy.SharedPolicyTemplateId = mapper.MapId(policy.SharedPolicyTemplateId, Conventions.GetCollectionName<ScheduleTemplate>());

					// The job template must be loaded before its binary data can be read.
					policy.JobEntryTemplateReference.Load();
					var job = policy.JobEntryTemplate.Data.FromBinaryData<Job>();
					if (job != null && job.Tasks != null)
					{
						foreach (var task in job.Tasks)
						{
							UpdateTaskDefinition(mapper, task);
						}
						// Written back whether or not any id changed.
						policy.JobEntryTemplate.Data = job.ToBinaryData();
					}
				}

				// Replaces the single version row with one holding the next version, and saves it
				// together with the policy changes.
				context.AddToDBVersions(DBVersion.CreateDBVersion(dbVersion.Version + 1));
				context.DBVersions.DeleteObject(dbVersion);
				context.SaveChanges();
			}
		}

		private static void UpgradeJournalDb(MigrationMapper mapper)
		{
			using (var context = new JournalDataContext())
			{
				foreach (var task in context.Tasks)
				{
					task.JobReference.Load();
					var info = PersistentTask.Create(task.Job.AccessionCode, task.Data);
					var td = info.Definition;
					// Task data is serialized again only when a report id actually changed.
					if (UpdateTaskDefinition(mapper, td))
						task.Data = PersistentTask.CreateData(td);
				}

				context.SaveChanges();
			}
		}

		/// <summary>
		/// Returns true only for a ReportTask or ExportDocumentTask whose report id maps to a
		/// different value; other task types are left untouched.
		/// </summary>
		private static bool UpdateTaskDefinition(MigrationMapper mapper, ITaskDefinition task)
		{
			var rt = task as ReportTask;
			if (rt != null)
			{
				var id = mapper.MapId(rt.ReportId, Conventions.GetCollectionName<Report>());
				if (id != rt.ReportId)
				{
					rt.ReportId = id;
					return true;
				}
			}
			var edt = task as ExportDocumentTask;
			if (edt != null)
			{
				var id = mapper.MapId(edt.ReportId, Conventions.GetCollectionName<Report>());
				if (id != edt.ReportId)
				{
					edt.ReportId = id;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Lookup tables per collection, read from JSON whose top-level properties name collections
		/// and whose nested properties map old ids to new ids.
		/// </summary>
		private class MigrationMapper
		{
			private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> _idMapper;

			public MigrationMapper(FileInfo file)
			{
				_idMapper = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>();

				using (var reader = new JsonTextReader(new StreamReader(file.OpenRead())))
				{
					JObject contents = JObject.Load(reader);
					
					foreach (var prop in contents.Properties())
					{
						_idMapper.Add(prop.Name, (prop.Value as JObject).IfNotNull(x => x.Properties().ToDictionary(mapping => mapping.Name, mapping => mapping.Value.ToObject<string>())));
					}
				}
			}

			public string MapId(string id, string collection)
			{
				System.Collections.Generic.Dictionary<string, string> dictionary;
				string mappedId;
				// A null id, an unknown collection or a null table returns the id unchanged. For
				// example, if collection X maps "a" to "b", MapId("a", X) gives "b" and MapId("c",
				// X) gives "c".
				if (id != null && _idMapper.TryGetValue(collection, out dictionary) && dictionary != null)
				{
					if (dictionary.TryGetValue(id, out mappedId))
					{
						return mappedId;
					}
				}
				return id;
			}
		}

	}

}
