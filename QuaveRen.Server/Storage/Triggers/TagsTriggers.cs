/*
 * Cleans up references when a tag is deleted. Before deletion, the tag's id is removed from
 * document-tag records, which are deleted once empty, and from reports' Tags. After deletion,
 * parents drop it from ChildTags and its children are removed: all of them for a personal tag, and
 * only the system ones for a system tag.
 */
using QuaveRen.Server.Documents;
using Newtonsoft.Json.Linq;
using TeslaDb.Documents;
using System.Linq;

namespace QuaveRen.Server.Storage.Triggers
{
	static class TagsTriggers
	{
		public static void Use(DocumentEngineTriggers triggers)
		{
			triggers.AfterDelete<Tag>(e =>
			{
				var tags = ArsDocumentCollections.Tags(e.Session);
				var tagId = e.Old.Id;
				var parents = tags.Find(t => t.ChildTags != null && t.ChildTags.Contains(tagId)).ToArray();

				if (parents != null && parents.Length > 0)
				{
					// Parent updates are saved through a LocalAdmin session instead of the
					// caller's session.
					using (var session = e.Session.Impersonate(TeslaDb.Common.Users.LocalAdmin))
					{
						foreach (var parent in parents)
						{
							parent.Value.ChildTags = parent.Value.ChildTags.Where(i => i != tagId).ToArray();
							ArsDocumentCollections.Tags(session).Update(parent.Id, parent.Value);
						}
					}
				}

				var childTagIds = e.Old.Value["ChildTags"];
				if (childTagIds != null)
				{
					var isSystem = e.Old.Value["IsSystem"];
					// A missing IsSystem or the text "False" counts as personal; for a system tag,
					// a child with IsSystem false is kept, since isPersonal is false and the child
					// test fails.
					var isPersonal = isSystem == null || isSystem.ToString() == "False";
					childTagIds.ForEach(ct =>
					{
						var childTagId = new TeslaDb.Common.DocumentId(ct.ToString());
						var childTag = tags.Get(childTagId);
						if (childTag != null && (isPersonal || childTag.Value.IsSystem))
							tags.Remove(childTagId);
					});
				}
            });

			triggers.BeforeDelete<Tag>(e => 
			{
				var tagId = e.Old.Id;
				ArsDocumentCollections.DocumentTags(e.Session).Find(dt => dt.Tags.Contains(tagId)).ForEach(dt =>
				{
					dt.Value.Tags = dt.Value.Tags.Where(t => t != tagId).ToArray();
					
					// A record left with no tags is deleted rather than saved empty.
					if (dt.Value.Tags.Length > 0)
					{
						ArsDocumentCollections.DocumentTags(e.Session).Update(dt.Id, dt.Value);
					}
					else
					{
						ArsDocumentCollections.DocumentTags(e.Session).Remove(dt.Id);
					}
				});
			});

			triggers.BeforeDelete<Tag>(e => 
			{
				var tagId = e.Old.Id;
				// Strips the tag from the Tags of the reports it is assigned to, whoever owns them.
				using (var session = e.Session.Impersonate(TeslaDb.Common.Users.LocalAdmin))
				{
					ArsDocumentCollections.Reports(session).Find(r => r.Tags != null && r.Tags.Contains(tagId)).ForEach(r =>
					{
						r.Value.Tags = r.Value.Tags.Where(t => t != tagId).ToArray();
						ArsDocumentCollections.Reports(session).Update(r.Id, r.Value);
					});
				}
			});
		}
	}
}
