/*
 * Registers triggers that keep Report documents consistent with related data. A report cannot be
 * deleted while another report lists it in SubreportIds, or, if it is a master, while other
 * reports point to it through MasterReportId. After a deletion, the report's schedules are
 * removed, and its assembly resource is removed once no report uses it. Updates adjust subreport
 * flags, and ACL changes are copied to document tags and the assembly resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeslaDb.Common;
using TeslaDb.Documents;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage.Resources;
using Newtonsoft.Json.Linq;
using TeslaDb.Linq;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using Resource = QuaveRen.Server.Documents.Resource;

namespace QuaveRen.Server.Storage.Triggers
{
	static partial class ReportsTriggers
	{
		public static void Use(DocumentEngineTriggers triggers, IServiceProvider serviceProvider)
		{
			triggers.BeforeDelete<Report>(e =>
			{
				// Scans every report and keeps those whose SubreportIds contain the deleted id; a
				// null SubreportIds counts as not using it.
				var parentReports = ArsDocumentCollections.Reports(e.Session).Scan()
					.Select(r => new { r, usesReport = r.Value.SubreportIds != null && r.Value.SubreportIds.Any(i => i == e.Old.Id) })
					.Where(d => d.usesReport)
					.Select(d => d.r)
					.ToArray();

				if (parentReports.Any())
				{
					string reportName = e.Old.Value.Value<string>("Name");
					string parentReportNames = String.Join(", ", parentReports.Select(r => r.Value.Name));
					throw new ArsException("SubreportIsUsed", String.Format(SR.SubreportIsStillUsed, reportName, parentReportNames), reportName, parentReportNames);
				}  
				
				var isMaster = e.Old.Value.Value<bool>("IsMaster");

				// Only reports marked IsMaster are checked for reports whose MasterReportId points
				// at them.
				if (isMaster)
				{
					var subReport = ArsDocumentCollections.Reports(e.Session)
						.Where(r => r.MasterReportId == e.Old.Id)
						.ToArray();

					if (subReport.Any())
					{
						string masterReportName = e.Old.Value.Value<string>("Name");
						string subreportNames = String.Join(", ", subReport.Select(r => r.Name));
						throw new ArsException("MasterIsUsed", String.Format(SR.MasterIsStillUsed, masterReportName, subreportNames), masterReportName, subreportNames);
					}
				}
			});

			triggers.AfterDelete<Report>(e =>
			{
				var assemblyResourceId = e.Old.Value.Value<string>("AssemblyResourceId");
				if (!String.IsNullOrEmpty(assemblyResourceId))
				{
					// Reports can share an assembly resource, so it is deleted only when no report
					// still references that id.
					if (!ArsDocumentCollections.Reports(e.Session).Find(r => r.AssemblyResourceId == assemblyResourceId).Any())
						e.Session.Delete<Resource>((DocumentId)assemblyResourceId);
				}

				// need to delete policies for report after report deletion
				RemoveReportSchedules(serviceProvider, (string)e.Old.Id);
			});

			triggers.AfterAnyUpdate<Report>(UpdateSubreports);

			triggers.BeforeAclUpdate<Report>(UpdateDocumentTagsAcl);

			triggers.AfterAclUpdate<Report>(UpdateResourceAssemblyAcl);
		}

		private static void RemoveReportSchedules(IServiceProvider serviceProvider, string reportId)
		{
			var controllerService = serviceProvider.Get<IControllerService>();
			// Without a controller service, schedules are left in place.
			if (controllerService == null)
				return;

			// Schedules are looked up and deleted under the local administrator's name, not the
			// deleting user's.
			var localAdmin = Users.LocalAdmin.Name;
			var policies = controllerService.GetReportSchedules(reportId, localAdmin);
			foreach (var policy in policies)
				controllerService.DeletePolicy(localAdmin, policy.Id);
		}

		private static void UpdateSubreports(TriggerArgs e)
		{
			// A missing old or new document, or a missing SubreportIds array, gives an empty
			// array, so creation and deletion are handled too.
			var oldSubreportIds = e.Old.IfNotNull(oldDoc => oldDoc.Value.Value<JArray>("SubreportIds")).IfNotNull(ids => ids.Select(val => val.ToObject<DocumentId>()).ToArray()) ?? new DocumentId[0];
			var newSubreportIds = e.New.IfNotNull(newDoc => newDoc.Value.Value<JArray>("SubreportIds")).IfNotNull(ids => ids.Select(val => val.ToObject<DocumentId>()).ToArray()) ?? new DocumentId[0];
			
			if (oldSubreportIds.Length > 0)
			{
				// Only the differences are flagged. For example, old [A,B] and new [B,C] clears
				// the flag on A, sets it on C and leaves B unchanged.
				UpdateIsSubreportFlag(e.Session, oldSubreportIds.Except(newSubreportIds).ToArray(), false);
			}

			if (newSubreportIds.Length > 0)
			{
				UpdateIsSubreportFlag(e.Session, newSubreportIds.Except(oldSubreportIds).ToArray(), true);
			}
		}

		private static void UpdateDocumentTagsAcl(AclTriggerArgs e)
		{
			// Tag ACLs are replaced in a session impersonating the local administrator.
			using (var session = e.Session.Impersonate(Users.LocalAdmin))
			{
				var documentId = e.New.Id;
				var documentTagsCollection = ArsDocumentCollections.DocumentTags(session);

				// Each role keeps only the Read bit of its operations, so tags get at most read
				// access.
				var docTagAcl = e.NewAcl
					.Select(acl => new AccessControlEntry(acl.Role, acl.Operations & Operations.Read))
					.ToArray();


				documentTagsCollection.Find(dt => dt.DocumentId == documentId)
					.ForEach(dt =>
						{
							documentTagsCollection.ReplaceAcl(dt.Id, docTagAcl);
						});
			}
		}

		private static void UpdateResourceAssemblyAcl(AclTriggerArgs e)
		{
			var assemblyResourceId = e.New.Value.Value<string>("AssemblyResourceId");
			if (!String.IsNullOrEmpty(assemblyResourceId))
			{
				// Roles are compared case-insensitively. The resource's existing entries for roles
				// in the new ACL are dropped and replaced by the new entries.
				var roles = new HashSet<string>(e.NewAcl.Select(ace => ace.Role), StringComparer.InvariantCultureIgnoreCase);

				var aclEntries = e.Session.RetrieveAcl<Resource>((DocumentId)assemblyResourceId)
					  .Where(ace => !roles.Contains(ace.Role))
					  .Concat(e.NewAcl);

				// Entries from every other report sharing this resource are merged in, so a role
				// keeps the access it is granted through any of those reports.
				var aces = AccessControlEntry.Merge(
										e.Session.GetCollection<Report>()
												 .Find(report => report.AssemblyResourceId == assemblyResourceId)
												 .Where(report => report.Id != e.New.Id)
												 .SelectMany(report => e.Session.RetrieveAcl<Report>(report.Id))
										.Concat(aclEntries)
								).ToArray();

				e.Session.ReplaceAcl<Resource>((DocumentId)assemblyResourceId, aces);
			}
		}
	}

	
}
